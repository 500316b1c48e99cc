/*
 * Builds a connection object from the cmdlet's parameters and writes it to the pipeline. A missing
 * or empty host becomes "localhost" and a port left at zero becomes 9000. UseProtoBuf is true
 * unless it is set to false explicitly.
 */
using System.Management.Automation;
using System.Net;

namespace Continua.Powershell.Cmdlets
{
    [Cmdlet(VerbsCommunications.Connect, "Service")]
    public class ConnectService : Cmdlet
    {
        #region Properties

        [Parameter(Position = 0)]
        public string HostName
        {
            get;
            set;
        }

        [Parameter]
        public int Port
        {
            get;
            set;
        }

        [Parameter(Position = 1, ValueFromPipeline = true)]
        public NetworkCredential Credentials
        {
            get;
            set;
        }

        [Parameter]
        public bool UseProtoBuf
        {
            get
            {
                return _useProtoBuf;
            }
            set
            {
                _useProtoBuf = value;
            }
        }

        #endregion

        #region Methods

        protected override void ProcessRecord()
        {
            string hostName = HostName;
            int port = Port;
            NetworkCredential credentials = Credentials;

            if (string.IsNullOrEmpty(hostName))
            {
                hostName = "localhost";
            }
            // Port is an int, so an unset parameter reads as 0, and zero is taken to mean that no
            // port was given.
            if (port == 0)
            {
                port = 9000;
            }

            // Credentials may be null here and are passed on unchanged; no defaulting is applied
            // to them.
            ContinuaConnection connection = new ContinuaConnection(hostName, port, credentials, _useProtoBuf);
            WriteObject(connection);
        }


        #endregion

        #region private fields

        /// <summary>
        /// The initial value of true is what makes protobuf the default when the switch is omitted.
        /// </summary>
        bool _useProtoBuf = true;
        #endregion
    }
}
