using System;

namespace Continua.TFS.Common
{
    public class TFSClientException : Exception
    {
        public TFSClientException(string message) : base(message)
        {
        }

        public TFSClientException(string format, params object[] args) : base(string.Format(format, args))
        {
        }
    }
}
