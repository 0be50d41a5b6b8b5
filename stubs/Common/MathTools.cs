// Stand-in for the Vintage Story API (Vintagestory.API.MathTools), written for this mod: positions and vectors.
using System;

namespace Vintagestory.API.MathTools
{
    public class BlockPos : IEquatable<BlockPos>
    {
        public int X, Y, Z;
        public int dimension;

        public BlockPos() { }
        public BlockPos(int dim) { dimension = dim; }
        public BlockPos(int x, int y, int z) { X = x; Y = y; Z = z; }
        public BlockPos(int x, int y, int z, int dim) { X = x; Y = y; Z = z; dimension = dim; }

        public BlockPos Copy() => new BlockPos(X, Y, Z, dimension);
        public BlockPos Set(int x, int y, int z) { X = x; Y = y; Z = z; return this; }
        public Vec3d ToVec3d() => new Vec3d(X, Y, Z);
        public double DistanceTo(BlockPos o) => Math.Sqrt((double)(X - o.X) * (X - o.X) + (double)(Y - o.Y) * (Y - o.Y) + (double)(Z - o.Z) * (Z - o.Z));

        public bool Equals(BlockPos o) => o != null && o.X == X && o.Y == Y && o.Z == Z && o.dimension == dimension;
        public override bool Equals(object obj) => Equals(obj as BlockPos);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z, dimension);
        public override string ToString() => X + ", " + Y + ", " + Z;
    }

    public class Vec3d
    {
        public double X, Y, Z;

        public Vec3d() { }
        public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public Vec3d Add(double x, double y, double z) { X += x; Y += y; Z += z; return this; }
        public Vec3d Add(Vec3d v) => Add(v.X, v.Y, v.Z);
        public double DistanceTo(Vec3d v) => Math.Sqrt((X - v.X) * (X - v.X) + (Y - v.Y) * (Y - v.Y) + (Z - v.Z) * (Z - v.Z));
        public BlockPos AsBlockPos => new BlockPos((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z));
        public override string ToString() => X + ", " + Y + ", " + Z;
    }
}
