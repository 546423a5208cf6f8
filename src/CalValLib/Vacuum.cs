/*
 * Drives a vacuum over a RemoteDevice TCP connection. Start and Stop each connect, send the
 * configured command and read one line as acknowledgement, set IsRunning, and disconnect in a
 * finally block. In manual mode no command is sent, but IsRunning still changes. If the connection
 * does not come up, they throw InvalidOperationException and IsRunning keeps its value.
 */
namespace CalValLib;

using CalValLib;


public class Vacuum : RemoteDevice, IVacuum
{
    #region Class members
        public string? Name { get; set; }
        public int DwellSeconds { get;  }
        /// <summary>
        /// Commands is a struct, so this field holds its own Start/Stop strings, null until the
        /// constructor copies them from the config.
        /// </summary>
        private Commands commands;
        public bool IsRunning {get;set;}
        private bool IsManual;
    #endregion

    #region Class methods
    public Vacuum(VacuumConfig config) : base(config.Connection)
    {
        Name = config.Name;
        DwellSeconds = config.DwellSeconds;
        // Setting properties on a struct field changes the field itself, so this member-wise copy
        // sticks.
        commands.Start = config.Commands.Start;
        commands.Stop = config.Commands.Stop;
        IsManual = config.isManual;

    }
    public Vacuum(VacuumConfig config, ITcpClient client) : base(config.Connection, client)
    {
        Name = config.Name;
        DwellSeconds = config.DwellSeconds;
        commands.Start = config.Commands.Start;
        commands.Stop = config.Commands.Stop;
        IsManual = config.isManual;
    }

    /// <summary>
    /// Method for operating the Vacuum by remote serial commands over TCP
    /// </summary>
    public void Start()
    {
        Connect();
        if(Connected)
        {
            try
            {
                if(!IsManual)
                {
                    //Turn on the vacuum
                    Send(commands.Start??"");
                    //Ack
                    ReceiveLine();
                }
                // IsRunning is set only after the acknowledgement line; if Send or ReceiveLine
                // throws, it stays false while the finally still disconnects.
                IsRunning = true;
            }
            finally
            {
                // The connection is held only for one command and its reply.
                Disconnect();
            }
        }
        else
        {
            // Reached when Connect leaves the device unconnected.
            throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Method for operating the Vacuum by remote serial commands over TCP
    /// </summary>
    public void Stop()
    {
        Connect();
        if(Connected)
        {
            try
            {
                if(!IsManual)
                {
                    //Turn off the vacuum
                    Send(commands.Stop??"");
                    //Ack
                    ReceiveLine();
                }
                // As in Start, the flag changes only after a successful exchange or in manual
                // mode.
                IsRunning = false;
            }
            finally
            {
                Disconnect();
            }
        }
        else
        {
            throw new InvalidOperationException();
        }
    }

    #endregion
}
