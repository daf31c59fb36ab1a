/*
 * Stand-in for ThinkGeo.MapSuite.Core, a commercial GIS SDK that is not served: the shapes that
 * Theme builds, each keeping what it was built from.
 */
using System.Collections.Generic;

namespace ThinkGeo.MapSuite.Core
{
    public struct Vertex
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    public class LineShape
    {
        public LineShape(IEnumerable<Vertex> vertices)
        {
            Vertices = new List<Vertex>(vertices);
        }

        public List<Vertex> Vertices { get; private set; }
    }

    public class RingShape
    {
        public RingShape(IEnumerable<Vertex> vertices)
        {
            Vertices = new List<Vertex>(vertices);
        }

        public List<Vertex> Vertices { get; private set; }
    }

    public class PolygonShape
    {
        public PolygonShape(RingShape outerRing)
        {
            OuterRing = outerRing;
        }

        public RingShape OuterRing { get; private set; }
    }
}
