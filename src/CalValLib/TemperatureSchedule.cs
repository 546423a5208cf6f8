/*
 * A Schedule that publishes temperature progress through Status. UpdatePoints sends the current
 * point as one-based together with its value, and CompletePoints sends CurrentNdx unchanged with
 * the value set to zero.
 */
namespace CalValLib;
public class TemperatureSchedule(PointsConfig config, int precision) : Schedule(config, precision)
{
    public TemperatureStatusEvent tempStatus { get; set; } = new TemperatureStatusEvent(config.NumPoints);
    public override void UpdatePoints()
    {
        tempStatus.Temperature!.Point = CurrentNdx + 1; //Starts at 0
        tempStatus.Temperature!.Value = CurrentValue;
        Status.Update(this, tempStatus);
    }
    public void CompletePoints()
    {
        tempStatus.Temperature!.Point = CurrentNdx;
        tempStatus.Temperature!.Value = 0;
        Status.Update(this, tempStatus);
    }
}
