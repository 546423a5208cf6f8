/*
 * A Schedule that publishes its position as a pressure status event: UpdatePoints sends the
 * current point, counted from 1, with its value, and CompletePoints sends CurrentNdx unchanged
 * with value 0.
 */
namespace CalValLib;

public class PressureSchedule(int id, PointsConfig config, int precision) : Schedule(config, precision)
{
    public float NominalPressure { get; set; }
    public PressureStatusEvent pressStatus { get; set; } = new PressureStatusEvent(id, config.NumPoints);
    public override void UpdatePoints()
    {
        pressStatus.Pressure.Point = CurrentNdx + 1; //Starts at 0
        pressStatus.Pressure.Value = CurrentValue;
        Status.Update(this, pressStatus);
    }
    public void CompletePoints()
    {
        pressStatus.Pressure.Point = CurrentNdx;
        pressStatus.Pressure.Value = 0;
        Status.Update(this, pressStatus);
    }
}
