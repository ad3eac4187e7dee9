// Stand-in for ACadSharp 3.7.1 (and its CSMath), which the NuGet registry here does not serve: only the types
// and members that the DWG worker calls. The DWG reading itself is handed on to LibreDWG (see DwgReader.cs).
using System;
using System.Collections.Generic;
using ACadSharp.Entities;

namespace CSMath
{
    public struct XY
    {
        public double X;
        public double Y;

        public XY(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    public struct XYZ
    {
        public double X;
        public double Y;
        public double Z;

        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }
}

namespace ACadSharp
{
    public sealed class CadDocument
    {
        public Header.CadHeader Header { get; internal set; }
        public List<Entity> Entities { get; internal set; }
    }

    /// <summary>An AutoCAD colour: an ACI index (0 ByBlock, 256 ByLayer) or, with Index -1, a true colour.</summary>
    public struct Color
    {
        private static readonly byte[] Grays = { 51, 80, 105, 130, 190, 255 };
        private static readonly byte[] Values = { 255, 165, 127, 76, 38 };

        /// <summary>
        /// Internal in this stub, so only the reader can build colours, while ACadSharp's
        /// Color(short) constructor is public; R, G and B are also worked out here by formula
        /// instead of being read from ACadSharp's palette table.
        /// </summary>
        internal Color(short index)
        {
            Index = index;
            R = G = B = 255;
            if (index >= 1 && index <= 7)
            {
                R = (byte)((index == 1 || index == 2 || index == 6 || index == 7) ? 255 : 0);
                G = (byte)((index >= 2 && index <= 4) || index == 7 ? 255 : 0);
                B = (byte)(index >= 4 ? 255 : 0);
            }
            else if (index == 8 || index == 9)
            {
                R = G = B = (byte)(index == 8 ? 128 : 192);
            }
            else if (index >= 250 && index <= 255)
            {
                R = G = B = Grays[index - 250];
            }
            else if (index >= 10 && index < 250)
            {
                // The palette's colour wheel: 24 hues 15 degrees apart, five shades, full or half saturation.
                double value = Values[index % 10 / 2];
                double low = index % 2 == 0 ? 0 : value / 2;
                double sector = (index / 10 - 1) / 4.0;
                double rising = low + (value - low) * (sector - Math.Floor(sector));
                double falling = value + low - rising;
                double[] rgb;
                switch ((int)sector)
                {
                    case 0: rgb = new[] { value, rising, low }; break;
                    case 1: rgb = new[] { falling, value, low }; break;
                    case 2: rgb = new[] { low, value, rising }; break;
                    case 3: rgb = new[] { low, falling, value }; break;
                    case 4: rgb = new[] { rising, low, value }; break;
                    default: rgb = new[] { value, low, falling }; break;
                }
                R = (byte)rgb[0];
                G = (byte)rgb[1];
                B = (byte)rgb[2];
            }
        }

        internal static Color FromTrueColor(int rgb)
        {
            return new Color { Index = -1, R = (byte)(rgb >> 16), G = (byte)(rgb >> 8), B = (byte)rgb };
        }

        /// <summary>
        /// Index is internal in this stub but public in ACadSharp.
        /// </summary>
        internal short Index { get; private set; }
        public byte R { get; private set; }
        public byte G { get; private set; }
        public byte B { get; private set; }
    }
}

namespace ACadSharp.Header
{
    public sealed class CadHeader
    {
        public string VersionString { get; internal set; }
    }
}

namespace ACadSharp.Tables
{
    public sealed class Layer
    {
        public string Name { get; internal set; }
        /// <summary>
        /// Internal in this stub, whereas ACadSharp's Layer.Color is public.
        /// </summary>
        internal Color Color { get; set; }
    }

    public sealed class BlockRecord
    {
        public string Name { get; internal set; }
        public List<Entity> Entities { get; internal set; }
        internal CSMath.XYZ BasePoint { get; set; }
    }
}

namespace ACadSharp.Objects
{
    public sealed class MultiLeaderObjectContextData
    {
        public List<LeaderRoot> LeaderRoots { get; internal set; }
        public bool HasTextContents { get; internal set; }
        public string TextLabel { get; internal set; }
        public CSMath.XYZ TextLocation { get; internal set; }
        public double TextHeight { get; internal set; }
        public double TextRotation { get; internal set; }

        public sealed class LeaderRoot
        {
            public List<LeaderLine> Lines { get; internal set; }
        }

        public sealed class LeaderLine
        {
            public List<CSMath.XYZ> Points { get; internal set; }
        }
    }
}
