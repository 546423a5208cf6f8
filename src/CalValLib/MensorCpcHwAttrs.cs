/*
 * Builds the channel A, channel B and barometer attributes of a controller from its configuration
 * text. The array constructor treats entry 0 as channel A and entry 1 as channel B. It carves a
 * barometer out of any entry that mentions BAR. The single-string constructor splits one combined
 * string into per-channel groups and sends each group to a channel by its prefix. Channels left
 * unset stay null.
 */
namespace CalValLib{
      public class MensorCpcHwAttrs {
        public MensorCpcChannelAttrs chanA { get; set; }
        public MensorCpcChannelAttrs chanB { get; set; }
        public MensorCpcChannelAttrs chanBaro { get; set; }
        public MensorCpcHwAttrs() { }
        /// <summary>
        /// configs needs at least two entries; index 0 is channel A, index 1 is channel B.
        /// </summary>
        public MensorCpcHwAttrs(string[] configs) {
            //Example Refresh Config
            //CHA,CPN:1842312;CPR:15 PSI a;URV:13.00000;MIR:1.20000;UNT:psi;MAR:142857;PNI:19;AZF:.1250000;
            //CHB,CPN:1897059;CPR:100 PSI g;URV:95.00000;MIR:9.50000;UNT:psi;MAR:142857;PNI:9;AZF:.3750000;
            //CHBARO,CPN:1958296;BAR:15.9494;UNT:psi;MAR:142857;PNI:2;AZF:0.1250000;
            //CHA,NO PRIMARY;SEC:15 PSIA;BAR:15.9485;UNT:psi;MAR:142857;PNI:19;AZF:0.1250000;
            //CHB,NO PRIMARY;SEC:15 PSIA;BAR:15.9485;UNT:psi;MAR:142857;PNI:7;AZF:0.1250000;
            if (configs[0].Contains( "BAR" )) {
                // Attributes containing PRI or SEC are checked first and rejoined for the channel.
                // An attribute containing only BAR becomes the barometer, and all other attributes
                // are dropped.
                string[] arr1 = configs[0].TrimStart().Split( ';', StringSplitOptions.RemoveEmptyEntries );
                string temp1 = string.Empty;
                foreach (string attr in arr1) {
                    if(attr.Contains( "PRI" ) || attr.Contains( "SEC" )) {
                        temp1 += attr + ";";
                    } else if(attr.Contains( "BAR" )) {
                        chanBaro = new MensorCpcChannelAttrs( "CHBARO;" + attr );
                    }
                }
                chanA = new MensorCpcChannelAttrs( "CHA;" + temp1 );
            } else if(!configs[0].Contains( "NO INSTALLED SENSORS" )) {
                // Without BAR, the whole text is prefixed for channel A. "NO INSTALLED SENSORS"
                // leaves chanA null.
                chanA = new MensorCpcChannelAttrs( "CHA;" + configs[0] );
            }

            // Channel B is handled the same way, and a barometer found here replaces one taken
            // from channel A.
            if (configs[1].Contains( "BAR" )) {
                string[] arr2 = configs[1].TrimStart().Split( ';', StringSplitOptions.RemoveEmptyEntries );
                string temp2 = string.Empty;
                foreach(string attr in arr2) {
                    if(attr.Contains( "PRI" ) || attr.Contains( "SEC" )) {
                        temp2 += attr + ";";
                    } else if(attr.Contains( "BAR" )) {
                        chanBaro = new MensorCpcChannelAttrs( "CHBARO;" + attr );
                    }
                }
                chanB = new MensorCpcChannelAttrs( "CHB;" + temp2 );
                return;
            } else if(!configs[1].Contains( "NO INSTALLED SENSORS" )) {
                chanB = new MensorCpcChannelAttrs( "CHB;" + configs[1] );
            }

        }
        public MensorCpcHwAttrs( string config ) {
            string myconfig = config.TrimStart();
            string temp = string.Empty;
            //get the chanA, chanB, chanBaro seperately
            var segments = myconfig.Split( ';', StringSplitOptions.RemoveEmptyEntries );
            List<string> arr = new List<string>();
            foreach(string seg in segments) {
                // Each CH segment closes the group in progress and opens a new one. PRI, SEC or
                // BAR segments seen before any CH segment go into a group that has no channel tag.
                if(seg.StartsWith( "CH" )) {
                    if(!temp.Equals( string.Empty )) {
                        arr.Add( temp );
                    }
                    temp = seg + ";";
                } else if(seg.StartsWith( "PRI" ) || seg.StartsWith( "SEC" ) || seg.StartsWith( "BAR" )) {
                    temp += seg + ";";
                }
            }
            // The last group is flushed after the loop, since no further CH segment closes it.
            if(!temp.Equals( String.Empty ))
                arr.Add( temp );

            // "CHBARO," cannot match "CHB," because the fourth character differs. A repeated
            // prefix overwrites the earlier channel, and an unknown prefix throws.
            foreach (string channel in arr) {
                if (channel.StartsWith( "CHA," ))
                    chanA = new MensorCpcChannelAttrs( channel );
                else if (channel.StartsWith( "CHB," ))
                    chanB = new MensorCpcChannelAttrs( channel );
                else if (channel.StartsWith( "CHBARO," ))
                    chanBaro = new MensorCpcChannelAttrs( channel );
                else
                    throw new System.ArgumentException( "Could not create new MensorCpcChannelAttrs object, arg:" + channel );
            }
        }
    }
}
