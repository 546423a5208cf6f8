/*
 * Builds a scanner configuration by asking the device itself: it connects on TCP port 23, sends
 * LIST ID and reads back lines keyed SN, MODEL and NPR. The serial number and model are stored
 * directly. An NPR line becomes one or two port ranges, whose pressure type and channel count come
 * from digits in the model string. The connection is closed even if parsing fails.
 */
using System;
using System.Globalization;

namespace CalValLib
{
    public class AutomagicScannerConfig : ScannerConfig, IConfig
    {
        RemoteDevice dev;
        public AutomagicScannerConfig(string IpAddress)
        {
            ConnectionConfig config = new() { IpAddress = IpAddress, TcpPort = 23 }; ;
            dev = new(config);
            Connection = config;
        }

        /// <summary>
        /// exists solely to facilitate unit tests that need to mock client
        /// </summary>
        /// <param name="mockClient"></param>
        public AutomagicScannerConfig(string IpAddress, ITcpClient mockClient)
        {
            ConnectionConfig config = new() { IpAddress = IpAddress, TcpPort = 23 }; ;
            dev = new(config, mockClient);
            Connection = config;
        }

        public void AutofillConfig()
        {
            // Connects before the try, so a failed connection never reaches the finally and its
            // Disconnect.
            dev.Connect();
            try
            {
                dev.Send("LIST ID");
                string response = dev.Receive();

                // Lines with unknown keys are ignored. A MODEL line must come before NPR, because
                // the port range helpers read Model.
                foreach (string line in response.Split("\r\n", StringSplitOptions.RemoveEmptyEntries))
                {
                    // each line will be a serial#, model, portrange results
                    string[] tokens = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);

                    switch (tokens[ 0 ])
                    {
                        case "SN":
                            // Parsed under the current culture; a non-numeric serial throws and
                            // ends the autofill.
                            SerialNumber = Convert.ToUInt32(tokens[ 1 ]);
                            break;

                        case "MODEL":
                            Model = tokens[ 1 ];
                            break;

                        case "NPR":
                            AutofillPortRanges(tokens);
                            break;
                    }
                }
            }
            finally
            {
                dev.Disconnect();
            }
        }

        private void AutofillPortRanges(string[] tokens)
        {
            // Five tokens mean two ranges: the key plus two value pairs. The second value of each
            // pair is passed to PortConfig first.
            bool isDualRange = (tokens.Length == 5);

            PressType type = PressTypeFromModel(Model);
            uint channels = NumChannelsFromModel(Model, isDualRange);

            PortRanges.Add(new PortConfig(Convert.ToSingle(tokens[2], CultureInfo.InvariantCulture), Convert.ToSingle(tokens[1], CultureInfo.InvariantCulture), type.ToString()));
            PortRanges[0].NumChannels = channels;

            if (isDualRange)
            {
                PortRanges.Add(new PortConfig(Convert.ToSingle(tokens[4], CultureInfo.InvariantCulture), Convert.ToSingle(tokens[3], CultureInfo.InvariantCulture), type.ToString()));
                PortRanges[1].NumChannels = channels;
                // Channels are numbered from 1, so with 8 channels per range the second range
                // starts at channel 9.
                PortRanges[1].BaseChannel = channels + 1;
            }
        }

        private PressType PressTypeFromModel(string m)
        {
            PressType ret = PressType.Undefined;
            try
            {
                // Uses the model's last two characters and its fifth character as numbers. A
                // non-digit leaves the type Undefined, while a model shorter than five characters
                // throws out of the method.
                int pmax = int.Parse(m.Substring(m.Length -2));
                int range = int.Parse(m.Substring(4,1));

                // The fifth-character test wins over the suffix: a model ending 20 with 2 in that
                // position is Gauge, not Absolute.
                if ((range == 2) || (range == 5))
                {
                    ret = PressType.Gauge;
                }
                else if ((pmax >= 17) && (pmax <= 24))
                {
                    ret = PressType.Absolute;
                }
                else
                {
                    ret = PressType.Differential;
                }
            }
            catch (FormatException e)
            {
                Console.WriteLine(e.Message);
            }

            return ret;
        }

        private uint NumChannelsFromModel(string m, bool isDualRange)
        {
            // Returned unchanged, as 16, when the suffix does not parse.
            uint ret = 16;

            try
            {
                int pmax = int.Parse(m.Substring(m.Length -2));

                // 5-8, 11-14, 21-24 are 15 psi (8 channels)
                if ((pmax >= 5 && pmax <= 8) || (pmax >= 21 && pmax <= 24) || (pmax >= 11 && pmax <= 14))
                {
                    ret = 8;
                }
                else if ((pmax == 15) || (pmax == 16)) // for 15 psia and 16 psig we have 4 channels
                {
                    ret = 4;
                }
                // assumes that all other dual-range scanners will have 8 channels
                // because lowest range on full-channel scanners is 5 psi
                else if (isDualRange)
                {
                    ret = 8;
                }
                else
                {
                    ret = 16;
                }
            }
            catch (FormatException e)
            {
                Console.WriteLine(e.Message);
            }

            return ret;
        }

        private PressType PressTypeFromNPR(string npr)
        {
            PressType ret = PressType.Undefined;
            char lastChar = npr[ ^1 ];

            switch (lastChar)
            {
                case 'a':
                    ret = PressType.Absolute;
                    break;

                case 'd':
                    ret = PressType.Differential;
                    break;

                case 'g':
                    ret = PressType.Gauge;
                    break;
            }

            return ret;
        }
    }
}
