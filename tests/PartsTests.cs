using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

using Nordetra.Data;
using Xunit;

namespace Nordetra.Video.Kernel.Tests
{
    public class PartsTests
    {
        [Fact]
        public void CleanDeletesExpiredFilesAndKeepsFreshOnes()
        {
            string directory = Directory.CreateTempSubdirectory().FullName;
            string existing = Path.Combine(directory, "existing.mp4");
            string expired = Path.Combine(directory, "expired.mp4");
            File.WriteAllText(existing, "");
            File.WriteAllText(expired, "");

            DataFileExpirationManager manager = new DataFileExpirationManager(directory);

            // the consumer adds files while the timer cleans
            Task adding = Task.Run(delegate
            {
                for (int i = 0; i < 10000; i++)
                    manager.Add(Path.Combine(directory, i + ".mp4"));
            });
            while (!adding.IsCompleted)
                manager.Clean();
            adding.Wait();

            typeof(DataFileExpirationManager).GetField("_defaultTTL", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(manager, TimeSpan.FromHours(-1));
            manager.Add(expired);
            manager.Clean();

            Assert.True(File.Exists(existing));
            Assert.False(File.Exists(expired));
            Directory.Delete(directory, true);
        }

        [Fact]
        public void UrlBuilderReadsCredentialsHostAndHaPolicy()
        {
            RabbitMQUrlBuilder full = new RabbitMQUrlBuilder("amqp://user:secret@broker.example/?x-ha-policy=all");
            Assert.Equal("user", full.Username);
            Assert.Equal("secret", full.Password);
            Assert.Equal("broker.example", full.Host);
            Assert.Equal(XHaPolicy.All, full.XHaPolicy);

            RabbitMQUrlBuilder plain = new RabbitMQUrlBuilder("amqp://localhost/");
            Assert.Null(plain.Username);
            Assert.Null(plain.Password);
            Assert.Equal("localhost", plain.Host);
            Assert.Equal(XHaPolicy.None, plain.XHaPolicy);
        }
    }
}
