using System;

namespace Nordetra.Data
{
    public enum XHaPolicy
    {
        None,
        All,
    }

    public class RabbitMQUrlBuilder
    {
        private string _host;
        private string _username;
        private string _password;
        private XHaPolicy _xHaPolicy = XHaPolicy.None;

        // amqp://[user:password@]host/[?x-ha-policy=all]
        public RabbitMQUrlBuilder(string url)
        {
            Uri uri = new Uri(url);
            _host = uri.Host;

            if (uri.UserInfo.Length > 0)
            {
                string[] userInfo = uri.UserInfo.Split(new char[] { ':' }, 2);
                _username = Uri.UnescapeDataString(userInfo[0]);
                if (userInfo.Length > 1)
                    _password = Uri.UnescapeDataString(userInfo[1]);
            }

            if (Array.IndexOf(uri.Query.TrimStart('?').Split('&'), "x-ha-policy=all") >= 0)
                _xHaPolicy = XHaPolicy.All;
        }

        public string Host { get { return _host; } }
        public string Username { get { return _username; } }
        public string Password { get { return _password; } }
        public XHaPolicy XHaPolicy { get { return _xHaPolicy; } }
    }
}
