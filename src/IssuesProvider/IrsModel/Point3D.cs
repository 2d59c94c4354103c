/*
 * Plain 3D point and axis-aligned box structs. Their NotSet sentinels have every coordinate at
 * double.MinValue to mark a value that was never assigned.
 */
namespace IssuesProvider.IrsModel
{
    public struct Point3D
    {
        public double X;
        public double Y;
        public double Z;
        public static readonly Point3D NotSet = new Point3D() { X = double.MinValue, Y = double.MinValue, Z = double.MinValue };
    }

    public struct Cube
    {
        public Point3D Min;
        public Point3D Max;
        public static readonly Cube NotSet = new Cube() { Min = Point3D.NotSet, Max = Point3D.NotSet };
    }
}
