/*
 * Keeps a 24-hour deadline for each file in a shared working directory and deletes the files whose
 * deadline has passed. The constructor registers every file already in the directory. Add sets or
 * pushes back a file's deadline, and Clean deletes overdue files. Both lock the same dictionary,
 * so they can run on different threads.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Nordetra.Video.Kernel
{
    public class DataFileExpirationManager
    {
        private string _sharedDirectory;
        /// <summary>
        /// Maps a file path to its UTC expiry time. It is also the lock object for Add and Clean.
        /// </summary>
        private Dictionary<string, DateTime> _fileTTL;
        private TimeSpan _defaultTTL = TimeSpan.FromHours(24);

        public DataFileExpirationManager(string sharedDirectory)
        {
            _sharedDirectory = sharedDirectory;
            _fileTTL = new Dictionary<string, DateTime>();
            init();
        }

        private void init()
        {
            foreach (string filename in Directory.GetFiles(_sharedDirectory))
                Add(filename);
        }

        public void Clean()
        {
            lock (_fileTTL)
            {
                foreach (KeyValuePair<string, DateTime> kvp in _fileTTL)
                {
                    // A file added at 10:00 UTC is deleted by the first Clean after 10:00 UTC a
                    // day later.
                    if (kvp.Value < DateTime.UtcNow)
                        File.Delete(kvp.Key);
                }
            }
        }

        public void Add(string filename)
        {
            lock (_fileTTL)
                _fileTTL[filename] = DateTime.UtcNow.Add(_defaultTTL);
        }
    }
}
