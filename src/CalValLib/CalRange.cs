/*
 * Holds one calibrator range: its pressure schedules, whether it is enabled, its pressure type and
 * the zeroer that matches that type. A range starts disabled with a DefaultZeroer. The first
 * PressureScheduleSet call that adds a schedule enables the range and picks its zeroer, so an
 * enabled range always has at least one schedule.
 */
using System.Collections.Generic;

namespace CalValLib
{
    public class CalRange
    {

        // Should be model/range specific. e.g. the cpc6050/600ML or CPC6050/30ML class
        private bool enabled { get; set; }
        private List<PressureSchedule> pressSchedules = new List<PressureSchedule>();

        public int ScheduleNdx = 0;  // Which schedule is active/accessible?

        public bool Enabled => enabled;

        /// <summary>
        /// Throws InvalidOperationException while no schedule has been added, so callers should
        /// check Enabled first.
        /// </summary>
        public List<PressureSchedule> PressureSchedules
        {
            get
            {
                if(pressSchedules.Count > 0)
                {
                    return pressSchedules;
                }
                else
                {
                    throw new System.InvalidOperationException();
                }
            }
        }

        public int Id { get; set; }
        public PressType PressType {get; private set;}

        public IZeroable zeroer = new DefaultZeroer();

        /// <summary>
        /// Id is one-based: index 0 becomes Id 1, the number used in instrument commands.
        /// </summary>
        public CalRange(int i)
        {
            Id = i + 1;
        }

        /// <summary>
        /// Returns 0 and changes nothing when an equal config is already present. Otherwise it
        /// appends a schedule and returns config.NumPoints. Differential and Gauge both store
        /// PressType.Gauge with a DifferentialZeroer; only Absolute differs.
        /// </summary>
        public int PressureScheduleSet(PressPointsConfig config, PressType type = PressType.Differential)
        {
            foreach (var point in pressSchedules)
            {
                if(config.Equals(point.Config)) {
                    return 0;
                }
            }
            pressSchedules.Add(new PressureSchedule(Id, config, 4));
            enabled = true;
            switch (type)
            {
                case PressType.Absolute:
                    PressType = PressType.Absolute;
                    zeroer = new AbsoluteZeroer();
                    break;
                case PressType.Differential:
                case PressType.Gauge:
                default:
                    PressType = PressType.Gauge;
                    zeroer = new DifferentialZeroer();
                    break;
            }
            return config.NumPoints;
        }

        /// <summary>
        /// Updates NominalPressure on every schedule whose config is equal; with no match nothing
        /// changes.
        /// </summary>
        internal void PressureScheduleNprSet(PressPointsConfig config, float nPRMax) {
            foreach (var point in pressSchedules)
            {
                if (config.Equals(point.Config)) {
                    point.NominalPressure = nPRMax;
                }
            }
        }
    }
}
