// Plain stand-in of the Godot 4 engine API, written for this project (headless; see README).
using System;

namespace Godot;

public enum EulerOrder { Xyz = 0, Xzy = 1, Yxz = 2, Yzx = 3, Zxy = 4, Zyx = 5 }

public struct Transform2D : IEquatable<Transform2D>
{
    public Vector2 X;
    public Vector2 Y;
    public Vector2 Origin;

    public Transform2D(Vector2 xAxis, Vector2 yAxis, Vector2 originPos) { X = xAxis; Y = yAxis; Origin = originPos; }

    public Transform2D(float rotation, Vector2 origin)
    {
        float s = MathF.Sin(rotation), c = MathF.Cos(rotation);
        X = new Vector2(c, s);
        Y = new Vector2(-s, c);
        Origin = origin;
    }

    public static Transform2D Identity => new(new Vector2(1, 0), new Vector2(0, 1), Vector2.Zero);

    public readonly Vector2 Scale => new(X.Length(), MathF.Sign(Determinant()) * Y.Length());

    private readonly float Determinant() => X.X * Y.Y - X.Y * Y.X;

    private readonly Vector2 BasisXform(Vector2 v) => new(X.X * v.X + Y.X * v.Y, X.Y * v.X + Y.Y * v.Y);

    public readonly Transform2D AffineInverse()
    {
        float det = Determinant();
        if (det == 0) throw new InvalidOperationException("Matrix determinant is zero and cannot be inverted.");
        float idet = 1f / det;
        var inv = new Transform2D(new Vector2(Y.Y * idet, -X.Y * idet), new Vector2(-Y.X * idet, X.X * idet), Vector2.Zero);
        inv.Origin = inv.BasisXform(-Origin);
        return inv;
    }

    public static Vector2 operator *(Transform2D transform, Vector2 vector) => transform.BasisXform(vector) + transform.Origin;

    public static Transform2D operator *(Transform2D left, Transform2D right)
        => new(left.BasisXform(right.X), left.BasisXform(right.Y), left * right.Origin);

    public static bool operator ==(Transform2D left, Transform2D right) => left.Equals(right);
    public static bool operator !=(Transform2D left, Transform2D right) => !left.Equals(right);
    public readonly bool Equals(Transform2D other) => X == other.X && Y == other.Y && Origin == other.Origin;
    public override readonly bool Equals(object obj) => obj is Transform2D other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Origin);
    public override readonly string ToString() => $"[X: {X}, Y: {Y}, O: {Origin}]";
}

// Row-major 3x3 matrix as in GodotSharp; X/Y/Z are the columns.
public struct Basis : IEquatable<Basis>
{
    public Vector3 Row0;
    public Vector3 Row1;
    public Vector3 Row2;

    public Basis(Vector3 column0, Vector3 column1, Vector3 column2)
    {
        Row0 = new Vector3(column0.X, column1.X, column2.X);
        Row1 = new Vector3(column0.Y, column1.Y, column2.Y);
        Row2 = new Vector3(column0.Z, column1.Z, column2.Z);
    }

    public Basis(float xx, float yx, float zx, float xy, float yy, float zy, float xz, float yz, float zz)
    {
        Row0 = new Vector3(xx, yx, zx);
        Row1 = new Vector3(xy, yy, zy);
        Row2 = new Vector3(xz, yz, zz);
    }

    public Basis(Vector3 axis, float angle)
    {
        var sq = new Vector3(axis.X * axis.X, axis.Y * axis.Y, axis.Z * axis.Z);
        float cosine = MathF.Cos(angle), sine = MathF.Sin(angle), t = 1 - cosine;
        float xyzt = axis.X * axis.Y * t, zyxs = axis.Z * sine;
        float xzt = axis.X * axis.Z * t, ys = axis.Y * sine;
        float yzt = axis.Y * axis.Z * t, xs = axis.X * sine;
        Row0 = new Vector3(sq.X + cosine * (1 - sq.X), xyzt - zyxs, xzt + ys);
        Row1 = new Vector3(xyzt + zyxs, sq.Y + cosine * (1 - sq.Y), yzt - xs);
        Row2 = new Vector3(xzt - ys, yzt + xs, sq.Z + cosine * (1 - sq.Z));
    }

    public static Basis Identity => new(new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1));

    public Vector3 X { readonly get => new(Row0.X, Row1.X, Row2.X); set { Row0.X = value.X; Row1.X = value.Y; Row2.X = value.Z; } }
    public Vector3 Y { readonly get => new(Row0.Y, Row1.Y, Row2.Y); set { Row0.Y = value.X; Row1.Y = value.Y; Row2.Y = value.Z; } }
    public Vector3 Z { readonly get => new(Row0.Z, Row1.Z, Row2.Z); set { Row0.Z = value.X; Row1.Z = value.Y; Row2.Z = value.Z; } }

    public readonly Vector3 Scale
    {
        get
        {
            float detSign = MathF.Sign(Determinant());
            return detSign * new Vector3(X.Length(), Y.Length(), Z.Length());
        }
    }

    public static Basis FromEuler(Vector3 euler, EulerOrder order = EulerOrder.Yxz)
    {
        float c = MathF.Cos(euler.X), s = MathF.Sin(euler.X);
        var xmat = new Basis(new Vector3(1, 0, 0), new Vector3(0, c, s), new Vector3(0, -s, c));
        c = MathF.Cos(euler.Y); s = MathF.Sin(euler.Y);
        var ymat = new Basis(new Vector3(c, 0, -s), new Vector3(0, 1, 0), new Vector3(s, 0, c));
        c = MathF.Cos(euler.Z); s = MathF.Sin(euler.Z);
        var zmat = new Basis(new Vector3(c, s, 0), new Vector3(-s, c, 0), new Vector3(0, 0, 1));
        return order switch
        {
            EulerOrder.Xyz => xmat * ymat * zmat,
            EulerOrder.Xzy => xmat * zmat * ymat,
            EulerOrder.Yxz => ymat * xmat * zmat,
            EulerOrder.Yzx => ymat * zmat * xmat,
            EulerOrder.Zxy => zmat * xmat * ymat,
            _ => zmat * ymat * xmat,
        };
    }

    // Euler angles in YXZ order of the rotation part (Godot's Basis.get_euler for YXZ).
    internal readonly Vector3 GetEulerYxz()
    {
        var m = Orthonormalized();
        float m12 = m.Row1.Z;
        if (m12 < 1 - Mathf.Epsilon)
        {
            if (m12 > -(1 - Mathf.Epsilon))
            {
                if (m.Row1.X == 0 && m.Row0.Y == 0 && m.Row0.Z == 0 && m.Row2.X == 0 && m.Row0.X == 1)
                    return new Vector3(MathF.Atan2(-m12, m.Row1.Y), 0, 0);
                return new Vector3(MathF.Asin(-m12), MathF.Atan2(m.Row0.Z, m.Row2.Z), MathF.Atan2(m.Row1.X, m.Row1.Y));
            }
            return new Vector3(MathF.PI * 0.5f, MathF.Atan2(m.Row0.Y, m.Row0.X), 0);
        }
        return new Vector3(-MathF.PI * 0.5f, -MathF.Atan2(m.Row0.Y, m.Row0.X), 0);
    }

    public readonly Basis Scaled(Vector3 scale)
    {
        var b = this;
        b.Row0 *= scale.X;
        b.Row1 *= scale.Y;
        b.Row2 *= scale.Z;
        return b;
    }

    public readonly float Determinant()
        => Row0.X * (Row1.Y * Row2.Z - Row2.Y * Row1.Z) - Row1.X * (Row0.Y * Row2.Z - Row2.Y * Row0.Z) + Row2.X * (Row0.Y * Row1.Z - Row1.Y * Row0.Z);

    public readonly Basis Transposed() => new(Row0, Row1, Row2);

    public readonly Basis Inverse()
    {
        float co0 = Row1.Y * Row2.Z - Row1.Z * Row2.Y;
        float co1 = Row1.Z * Row2.X - Row1.X * Row2.Z;
        float co2 = Row1.X * Row2.Y - Row1.Y * Row2.X;
        float det = Row0.X * co0 + Row0.Y * co1 + Row0.Z * co2;
        if (det == 0) throw new InvalidOperationException("Matrix determinant is zero and cannot be inverted.");
        float s = 1f / det;
        return new Basis(
            co0 * s, (Row0.Z * Row2.Y - Row0.Y * Row2.Z) * s, (Row0.Y * Row1.Z - Row0.Z * Row1.Y) * s,
            co1 * s, (Row0.X * Row2.Z - Row0.Z * Row2.X) * s, (Row0.Z * Row1.X - Row0.X * Row1.Z) * s,
            co2 * s, (Row0.Y * Row2.X - Row0.X * Row2.Y) * s, (Row0.X * Row1.Y - Row0.Y * Row1.X) * s);
    }

    public readonly Basis Orthonormalized()
    {
        Vector3 x = X, y = Y, z = Z;
        x = x.Normalized();
        y = (y - x * x.Dot(y)).Normalized();
        z = (z - x * x.Dot(z) - y * y.Dot(z)).Normalized();
        return new Basis(x, y, z);
    }

    /// <summary>
    /// Nothing here checks for a zero target, a zero up, or an up parallel to the target. Because
    /// Normalized returns a zero vector unchanged, such input yields zero columns instead of a
    /// rotation. Godot's LookingAt rejects these cases.
    /// </summary>
    public static Basis LookingAt(Vector3 target, Vector3? up = null, bool useModelFront = false)
    {
        var vz = target.Normalized();
        if (!useModelFront) vz = -vz;
        var vx = (up ?? Vector3.Up).Cross(vz).Normalized();
        var vy = vz.Cross(vx);
        return new Basis(vx, vy, vz);
    }

    public static Basis operator *(Basis left, Basis right)
    {
        var t = right.Transposed();
        return new Basis(
            left.Row0.Dot(t.Row0), left.Row0.Dot(t.Row1), left.Row0.Dot(t.Row2),
            left.Row1.Dot(t.Row0), left.Row1.Dot(t.Row1), left.Row1.Dot(t.Row2),
            left.Row2.Dot(t.Row0), left.Row2.Dot(t.Row1), left.Row2.Dot(t.Row2));
    }

    public static Vector3 operator *(Basis basis, Vector3 vector) => new(basis.Row0.Dot(vector), basis.Row1.Dot(vector), basis.Row2.Dot(vector));

    public static bool operator ==(Basis left, Basis right) => left.Equals(right);
    public static bool operator !=(Basis left, Basis right) => !left.Equals(right);
    public readonly bool Equals(Basis other) => Row0 == other.Row0 && Row1 == other.Row1 && Row2 == other.Row2;
    public override readonly bool Equals(object obj) => obj is Basis other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(Row0, Row1, Row2);
    public override readonly string ToString() => $"[X: {X}, Y: {Y}, Z: {Z}]";
}

public struct Transform3D : IEquatable<Transform3D>
{
    public Basis Basis;
    public Vector3 Origin;

    public Transform3D(Basis basis, Vector3 origin) { Basis = basis; Origin = origin; }

    public static Transform3D Identity => new(Basis.Identity, Vector3.Zero);

    public readonly Transform3D TranslatedLocal(Vector3 offset) => new(Basis, Origin + Basis * offset);

    public readonly Transform3D AffineInverse()
    {
        var inv = Basis.Inverse();
        return new Transform3D(inv, inv * -Origin);
    }

    public readonly Transform3D Orthonormalized() => new(Basis.Orthonormalized(), Origin);

    public static Transform3D operator *(Transform3D left, Transform3D right)
        => new(left.Basis * right.Basis, left * right.Origin);

    public static Vector3 operator *(Transform3D transform, Vector3 vector) => transform.Basis * vector + transform.Origin;

    public static bool operator ==(Transform3D left, Transform3D right) => left.Equals(right);
    public static bool operator !=(Transform3D left, Transform3D right) => !left.Equals(right);
    public readonly bool Equals(Transform3D other) => Basis == other.Basis && Origin == other.Origin;
    public override readonly bool Equals(object obj) => obj is Transform3D other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(Basis, Origin);
    public override readonly string ToString() => $"[X: {Basis.X}, Y: {Basis.Y}, Z: {Basis.Z}, O: {Origin}]";
}
