/*
 * Mutable two-dimensional point of doubles, which ToString prints as (X, Y).
 */
namespace Cyvira.Core.Data;

public struct CartesianPoint {
    public CartesianPoint(double x, double y) {
        X = x;
        Y = y;
    }

    public double X { get; set; }
    public double Y { get; set; }

    public override string ToString() {
        return "(" + X + ", " + Y + ")";
    }
}
