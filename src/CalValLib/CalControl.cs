/*
 * Run options: whether to calibrate or validate, multi-temperature and manual modes, plus
 * directories.
 */
namespace CalValLib
{
    public class CalControl
    {
        public bool DoCalibrate { get; set; }
        public bool DoValidate { get; set; }

        public bool MultiTemp { get; set; }
        public bool Manual { get; set; }
        public Directories Directories { get; set; } = new();
    }
}
