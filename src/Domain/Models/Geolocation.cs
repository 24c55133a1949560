/*
 * One position fix for an Animal at DateTimeEvent: a Point, battery level as both a string
 * BatteryPerc and a nullable double, a frame counter, and links to Trajectory, CBSmot and
 * Accelerometer data.
 */
using System;

namespace LorveNo.Domain.Models
{
    public class Geolocation
    {
        public long Id { get; set; }
        public DateTime DateTimeEvent { get; set; }
        public Point Coordinate { get; set; }
        public string BatteryPerc { get; set; }
        public double? BatteryPercentage { get; set; }
        public int FrameCounter { get; set; }
        public Animal Animal { get; set; }
        public Trajectory Trajectory { get; set; }
        public CBSmot CBSmot { get; set; }
        public Accelerometer Accelerometer { get; set; }
    }
}
