using System.Collections.ObjectModel;

namespace AlteTor.Universe;

/// <summary>
/// The unit sphere divided into T cells with one number on every cell, so that a stage can say
/// "which cell do you look at" and a player can write the number down.
///
/// <para>
/// T must be m² or 3m² for some m ≥ 1.  The grid is built by subdividing each face of an
/// icosahedron (vertex 0 at the north pole) into m² triangles and projecting the lattice points
/// onto the sphere from its centre.  For T = m² the cells are centred on the lattice points; for
/// T = 3m² the triangle centroids are added as cell centres as well.
/// </para>
///
/// <para>
/// The numbering is the order of the centres by latitude, descending, ties (within
/// <see cref="LatitudeBand"/>) in longitude, counter-clockwise from the +X axis; two builds that
/// agree on the centres agree on the numbering.  A cell's neighbours are listed from the lowest
/// number, then counter-clockwise looking out from the centre, and a cell's corners are the
/// points where it meets two consecutive neighbours, computed once and shared by all three cells.
/// </para>
/// </summary>
public sealed class HexGrid
{
	/// <summary>
	/// T at the surface of a sphere of radius 6371 km.
	/// </summary>
	public const int EarthT = 49;

	/// <summary>
	/// How close two centres must be in latitude to count as the same latitude,
	/// for the purpose of ordering them.
	/// </summary>
	public const double LatitudeBand = 1e-9;

	/// <summary>
	/// The upper bound on the T values listed in <see cref="AllowedT"/>.
	/// </summary>
	public const int ListedTLimit = 1000;

	/// <summary>
	/// Every T the type admits up to <see cref="ListedTLimit"/>, ascending: 1, 3, 4, 9, 12, 16,
	/// 25, 27, 36, 48, 49, 64, 75, 81, 100, 108, 121, ….
	/// </summary>
	public static IReadOnlyList<int> AllowedT { get; } = ListAllowedT();

	/// <summary>
	/// 3m² can pass the next square: 12 for m = 2 comes before 9 for m = 3, so the list is sorted.
	/// No value appears twice, because 3m² is never a square.
	/// </summary>
	private static ReadOnlyCollection<int> ListAllowedT()
	{
		var result = new List<int>();

		for (var m = 1; m*m <= ListedTLimit; m++)
		{
			result.Add(m*m);

			if (3*m*m <= ListedTLimit)
				result.Add(3*m*m);
		}

		result.Sort();

		return result.AsReadOnly();
	}

	/// <summary>
	/// The T of the form m² or 3m² nearest to <paramref name="target"/> — the rule that turns
	/// a world's radius into its grid size.  Ties go to the smaller T.
	/// </summary>
	public static int NearestAllowedT(double target)
	{
		// An infinite target would keep the loop condition true forever. A NaN target would skip
		// the loop and return 1.
		if (!double.IsFinite(target))
			throw new ArgumentOutOfRangeException(nameof(target), target, "not a finite target");

		var best = 1L;
		var bestError = Math.Abs(1 - target);

		// The loop stops once m² lies above the target by more than the best error. m² and 3m²
		// only grow with m, so no later candidate can do better. For target 10 the best goes 3,
		// then 12 (error 2), then 9 (error 1), and at m = 4, 16 − 10 > 1 ends it. m is long so
		// that m*m does not overflow before the stop.
		for (var m = 1L; m*m - target <= bestError; m++)
		{
			foreach (var candidate in new long[] { m*m, 3*m*m })
			{
				var error = Math.Abs(candidate - target);

				// The second test settles ties. For target 10.5, 12 is met first at error 1.5, and
				// 9 at the same error then replaces it.
				if (error < bestError || (error == bestError && candidate < best))
				{
					best = candidate;
					bestError = error;
				}
			}
		}

		// Throws OverflowException when the nearest T exceeds int.MaxValue.
		return checked((int) best);
	}

	/// <summary>
	/// The allowed T nearest to <see cref="EarthT"/> scaled by the planet's surface area
	/// relative to a planet of radius 6371 km.
	/// </summary>
	public static int TFor(double radiusKm)
	{
		// Radius 3185.5 km gives r = 0.5 and a target of 49 · 0.25 = 12.25, so T = 12. Radius 0
		// gives T = 1.
		var r = radiusKm / StarSystem.EarthRadiusKm;

		return NearestAllowedT(EarthT * (r * r));
	}

	/// <summary>
	/// The grid over the sphere of radius 1 with the given T.
	/// </summary>
	/// <exception cref="ArgumentOutOfRangeException">T is neither m² nor 3m² for any m ≥ 1.</exception>
	public static HexGrid Build(int t)
	{
		var (centres, around) = CentresAndLinks(t);

		// We number them by latitude order, assigning 1…T to position.

		var number = Numbering(centres);

		// Numbering gives each centre one number from 1 to centres.Count, so centreOf and the
		// arrays below are indexed by number − 1.
		var centreOf = new Double3[centres.Count];
		for (var i = 0; i < centres.Count; i++)
			centreOf[number[i] - 1] = centres[i];

		// Links → numbers.

		var orderedAround = new int[centres.Count][];

		for (var k = 0; k < around.Length; k++)
		{
			var neighbours = new List<(int Number, Double3 Centre)>(around[k].Count);

			// around[k] holds raw indexes into centres; each is turned into its number here.
			foreach (var j in around[k])
				neighbours.Add((number[j], centreOf[number[j] - 1]));

			orderedAround[number[k] - 1] = AroundCell(centreOf[number[k] - 1], neighbours);
		}

		// Cells, each with its own boundary.  Every corner that more than one cell
		// contains is computed exactly once and given to all of them.

		var corners = new Dictionary<(int, int, int), Double3>();
		var cells = new HexCell[centres.Count];

		for (var index = 0; index < cells.Length; index++)
		{
			var cellNumber = index + 1;
			var cellAround = orderedAround[index];
			var cellCorners = new Double3[cellAround.Length];

			for (var k = 0; k < cellAround.Length; k++)
				cellCorners[k] = Corner(cellNumber, cellAround[k], cellAround[(k + 1) % cellAround.Length], corners, centreOf);

			cells[index] = new HexCell(
				cellNumber, centreOf[index],
				Array.AsReadOnly(cellAround), Array.AsReadOnly(cellCorners));
		}

		return new HexGrid(t, Array.AsReadOnly(cells));
	}

	private HexGrid(int t, IReadOnlyList<HexCell> cells)
	{
		T = t;
		Cells = cells;
	}

	/// <summary>
	/// T: the number of cells.
	/// </summary>
	public int T { get; }

	/// <summary>
	/// The cells, ordered by number, 1 … T.
	/// </summary>
	public IReadOnlyList<HexCell> Cells { get; }

	/// <summary>
	/// The direction from the centre of the reference sphere to a place on its
	/// surface, as a point of it.
	/// </summary>
	public static Double3 DirectionAt(double latDeg, double lonDeg)
	{
		var lat = latDeg*Kepler.Deg;
		var lon = lonDeg*Kepler.Deg;
		var c = Math.Cos(lat);

		return new(c*Math.Cos(lon), c*Math.Sin(lon), Math.Sin(lat));
	}

	/// <summary>
	/// The number of the cell containing a point on the surface, by its direction
	/// from the centre: the cell whose centre the point is nearest to.
	/// </summary>
	public int CellAt(Double3 direction)
	{
		// The largest dot product is the smallest angle to a unit centre, for any positive length
		// of the direction. Strict > keeps the lowest number on ties. A NaN direction beats
		// nothing and gives 0.
		var best = double.NegativeInfinity;
		var number = 0;

		foreach (var cell in Cells)
		{
			var dot = Double3.Dot(cell.Centre, direction);

			if (dot > best)
			{
				best = dot;
				number = cell.Number;
			}
		}

		return number;
	}

	/// <summary>
	/// The number of the cell containing a point on the surface, by its latitude
	/// and its longitude.
	/// </summary>
	public int CellAtLatLon(double latDeg, double lonDeg)
		=> CellAt(DirectionAt(latDeg, lonDeg));

	// ------------------------------------------------------------------
	//  The subdivided icosahedron: vertices, projection, links, corners.
	// ------------------------------------------------------------------

	/// <summary>
	/// The twelve vertices of the icosahedron inscribed in the unit sphere:
	/// 0 at (0,0,1), then five at cosθ = 1/√5 (index 1…5) and five at cosθ =
	/// −1/√5 (index 6…10), each set at azimuths 72° apart, 11 at (0,0,−1).
	/// </summary>
	private static Double3[] Icosahedron()
	{
		// b = 2/√5 is sinθ for cosθ = 1/√5. r and t are cos and sin 72°, p and q cos and sin 36°,
		// so the lower ring sits 36° off the upper one.
		double s5 = Math.Sqrt(5);
		double a = 1/s5, b = 2/s5;
		double p = (s5 + 1)/4, q = Math.Sqrt(10 - 2*s5)/4;
		double r = (s5 - 1)/4, t = Math.Sqrt(10 + 2*s5)/4;

		var upper = new (double X, double Y)[] { (1, 0), (r, t), (-p, q), (-p, -q), (r, -t) };
		var lower = new (double X, double Y)[] { (p, q), (-r, t), (-1, 0), (-r, -t), (p, -q) };

		var v = new Double3[12];
		v[0] = new(0, 0, 1);

		for (var k = 0; k < 5; k++)
		{
			v[1 + k] = new(b*upper[k].X, b*upper[k].Y, a);
			v[6 + k] = new(b*lower[k].X, b*lower[k].Y, -a);
		}

		v[11] = new(0, 0, -1);

		return v;
	}

	/// <summary>
	/// The twenty triangles of the icosahedron: five fan triangles at the north
	/// pole, five at the south pole, and ten around the middle.
	/// "Triangle k", k = 0 … 19, is this array's element k.
	/// </summary>
	private static (int, int, int)[] Faces()
	{
		var faces = new (int, int, int)[20];

		// Top(k + 1) and Bottom(k + 1) wrap back to the ring's start at k = 4.
		for (var k = 0; k < 5; k++)
		{
			faces[k]      = (0, Top(k), Top(k + 1));   // fan at the north pole
			faces[5 + k]  = (Top(k), Bottom(k), Top(k + 1));
			faces[10 + k] = (Bottom(k), Bottom(k + 1), Top(k + 1));
			faces[15 + k] = (11, Bottom(k + 1), Bottom(k));  // fan at the south pole
		}

		return faces;
	}

	/// <summary>
	/// k as the index of a vertex in the upper ring: 1 … 5.
	/// </summary>
	internal static int Top(int k) => 1 + (k % 5);

	/// <summary>
	/// k as the index of a vertex in the lower ring: 6 … 10.
	/// </summary>
	internal static int Bottom(int k) => 6 + (k % 5);

	private static Double3 Weighted(double wa, Double3 pa,
		double wb, Double3 pb, double wc, Double3 pc) => pa*wa + pb*wb + pc*wc;

	private static Double3 Normalize(Double3 q) => q/Math.Sqrt(Double3.Dot(q, q));

	/// <summary>
	/// The icosahedron subdivided at size m: its lattice points on the unit sphere, and its
	/// triangles, each with its corner ids and its centroid (not normalized).  Every lattice
	/// point is keyed by what it is — an icosahedron vertex, the i-th point along an edge read
	/// from the edge's lower vertex, or an inner point of a face — so that every face sharing
	/// the vertex or edge finds the same id and the same place.
	/// </summary>
	private static (List<Double3> Vertices, List<((int, int, int) Face, Double3 Node)> Triangles)
		ClassOneMesh(int m)
	{
		var vertices = Icosahedron();
		var faces = Faces();

		var points = new List<Double3>();
		var ids = new Dictionary<(char, int, int, int), int>();
		var triangles = new List<((int, int, int) Face, Double3 Node)>();
		var k = 0;

		int IndexOf((char, int, int, int) key, Func<Double3> q)
		{
			if (!ids.TryGetValue(key, out var id))
			{
				id = points.Count;
				// Only the first face to reach a key computes the point; later faces get the same
				// id.
				points.Add(Normalize(q()));
				ids.Add(key, id);
			}

			return id;
		}

		int CornerNode(int v)
			=> IndexOf(('v', v, 0, 0), () => vertices[v]);

		int EdgeNode(int u, int v, int step)
		{
			var lo = Math.Min(u, v);
			var hi = Math.Max(u, v);
			// The step is counted from the lower vertex index, so two faces that cross a shared
			// edge in opposite directions build the same key. With m = 3, step 1 from u = 7 toward
			// v = 2 is i = 2 from vertex 2.
			var i = u == lo ? step : m - step;

			return IndexOf(('e', lo, hi, i), () => vertices[lo]*(m - i) + vertices[hi]*i);
		}

		while (k < faces.Length)
		{
			var (ia, ib, ic) = faces[k];

			var pa = vertices[ia];
			var pb = vertices[ib];
			var pc = vertices[ic];

			int Node(int beta, int gamma)
			{
				var alpha = m - beta - gamma;

				// Vertices are tested before edges. A vertex has two zero weights and would
				// otherwise get a separate edge key on each of its edges.
				if (alpha == m) return CornerNode(ia);
				if (beta  == m) return CornerNode(ib);
				if (gamma == m) return CornerNode(ic);

				// The step is the weight on the edge's second vertex: beta on ib, gamma on ic.
				if (gamma == 0) return EdgeNode(ia, ib, beta);
				if (beta  == 0) return EdgeNode(ia, ic, gamma);
				if (alpha == 0) return EdgeNode(ib, ic, gamma);

				// An inner point belongs to one face only, so the face index k is part of its key.
				return IndexOf(('f', k, beta, gamma), () => Weighted(alpha, pa, beta, pb, gamma, pc));
			}

			for (var u = 0; u < m; u++)
				for (var v = 0; u + v < m; v++)
				{
					var w = m - u - v;

					var n00 = Node(u, v);
					var n10 = Node(u + 1, v);
					var n01 = Node(u, v + 1);

					// This is the centroid scaled by 3m: the weights of n00, n10 and n01 summed
					// give (3w − 2, 3u + 1, 3v + 1).
					triangles.Add(
						((n00, n10, n01),
						Weighted(3*w - 2, pa, 3*u + 1, pb, 3*v + 1, pc)));

					// The second triangle of the lattice cell, where it exists.
					if (u + v <= m - 2)
					{
						// n11 needs (u + 1) + (v + 1) ≤ m. Per face this gives m(m + 1)/2 + m(m −
						// 1)/2 = m² triangles.
						var n11 = Node(u + 1, v + 1);
						// The weights of n10, n11 and n01 sum to (3w − 4, 3u + 2, 3v + 2), which
						// again add up to 3m.
						triangles.Add(
							((n10, n11, n01),
							Weighted(3*w - 4, pa, 3*u + 2, pb, 3*v + 2, pc)));
					}
				}

			k++;
		}

		return (points, triangles);
	}

	/// <summary>
	/// The cell centres and their raw links.  For T = m² the centres are the lattice points
	/// and two are linked when they share a triangle edge; for T = 3m² the triangle centroids
	/// are appended as centres, each linked to its triangle's corners and to the centroid of
	/// the triangle across each of its edges.
	/// </summary>
	/// <exception cref="ArgumentOutOfRangeException"><paramref name="t"/> is neither m² nor 3m²</exception>
	private static
		(List<Double3> Centres, HashSet<int>[] Links)
		CentresAndLinks(int t)
	{
		var (m, filled) = GridClass(t);
		var (points, triangles) = ClassOneMesh(m);
		// Lattice points keep their ids as centre indexes. Centroids are appended after them in
		// triangle order, so the centroid of triangle k sits at points.Count + k.
		var centres = new List<Double3>(points);

		if (filled)
			foreach (var (_, node) in triangles)
				centres.Add(Normalize(node));

		// Sets absorb the repeat link that arises when an edge is seen from both of its triangles.
		var links = new HashSet<int>[centres.Count];

		for (var i = 0; i < links.Length; i++)
			links[i] = [];

		void Link(int a, int b)
		{
			links[a].Add(b);
			links[b].Add(a);
		}

		// Without centroids, lattice points are linked along triangle edges. With centroids,
		// lattice points link only to centroids.
		if (!filled)
		{
			// T = m²: links, directly from the triangles.
			foreach (var (id, _) in triangles)
			{
				var (a, b, c) = id;
				Link(a, b);
				Link(b, c);
				Link(c, a);
			}

			return (centres, links);
		}

		// T = 3m²: each triangle pairs with a centroid node; two centroids are linked if their triangles share an edge.
		var byEdge = new Dictionary<(int, int), List<int>>();

		for (var k = 0; k < triangles.Count; k++)
		{
			var centroid = points.Count + k;
			var (a, b, c) = triangles[k].Item1;

			var edges = new[] { (a, b), (b, c), (c, a) };

			for (var e = 0; e < edges.Length; e++)
			{
				var (u, v) = edges[e];

				// Each of a, b and c starts exactly one edge, so each corner is linked to the
				// centroid once.
				Link(u, centroid);

				var key = (Math.Min(u, v), Math.Max(u, v));

				if (!byEdge.TryGetValue(key, out var found))
					byEdge.Add(key, found = []);

				found.Add(centroid);
			}
		}

		// A list with two entries is an edge shared by two triangles, and their centroids become
		// neighbours.
		foreach (var both in byEdge.Values)
			if (both.Count >= 2)
				Link(both[0], both[1]);

		return (centres, links);
	}

	/// <summary>
	/// Converts T to an (m, filled) pair: filled is false for T = m² and true for T = 3m².
	/// </summary>
	/// <exception cref="ArgumentOutOfRangeException">T is neither m² nor 3m²</exception>
	private static (int m, bool filled) GridClass(int t)
	{
		if (t >= 1)
		{
			// Rounding the root and squaring it back makes the test exact whatever error Math.Sqrt
			// has. No T fits both forms. T < 1 would give m = 0, so it is rejected.
			var root = (int) Math.Round(Math.Sqrt(t));
			if (root*root == t)
				return (root, false);

			root = (int) Math.Round(Math.Sqrt((double) t/3));
			if (3*root*root == t)
				return (root, true);
		}

		throw new ArgumentOutOfRangeException(nameof(t), t, "T is neither m² nor 3m²");
	}

	/// <summary>
	/// The quadrant of a direction in the plane, 0 … 3, counter-clockwise from the +X axis.
	/// </summary>
	private static int Quadrant(double x, double y)
		=> x > 0 && y >= 0 ? 0
		: x <= 0 && y > 0 ? 1
		: x < 0 && y <= 0 ? 2
		: 3;

	/// <summary>
	/// Orders two directions in the plane by their angle counter-clockwise from the +X axis.
	/// </summary>
	/// <exception cref="InvalidOperationException">the two directions have the same angle</exception>
	private static int CompareAngles(double ax, double ay, double bx, double by)
	{
		// Each axis belongs to the quadrant it opens: +X to 0, +Y to 1. Within one quadrant the
		// two angles differ by less than 90°, so the sign of the cross product orders them; a
		// positive sign means b lies counter-clockwise of a.
		var qa = Quadrant(ax, ay);
		var qb = Quadrant(bx, by);

		if (qa != qb)
			return qa - qb;

		var cross = ax*by - ay*bx;

		if (cross == 0)
			throw new InvalidOperationException("two cells at the same angle");

		return cross > 0 ? -1 : 1;
	}

	/// <summary>
	/// The cell number of each centre: sort by latitude (Z) descending, centres
	/// within <see cref="LatitudeBand"/> of each other by angle from the +X axis
	/// counter-clockwise.  Position in that order is the number − 1.
	/// </summary>
	private static int[] Numbering(List<Double3> centres)
	{
		var order = new int[centres.Count];
		for (var i = 0; i < order.Length; i++) order[i] = i;

		Array.Sort(order, (i, j) => {
			// Ties in Z fall back to the index so the order is total, because Array.Sort is not
			// stable.
			var z = centres[j].Z - centres[i].Z;
			return z > 0 ? 1 : z < 0 ? -1 : i.CompareTo(j);
		});

		var bands = new List<int>();
		var by = new List<int>(centres.Count);

		void Close()
		{
			// The sort may compare an element with itself, and CompareAngles throws on equal
			// angles, hence the i == j case.
			bands.Sort((i, j) => i == j ? 0 : CompareAngles(centres[i].X, centres[i].Y, centres[j].X, centres[j].Y));
			by.AddRange(bands);
			bands.Clear();
		}

		for (var k = 0; k < order.Length; k++)
		{
			// A band closes at a gap over LatitudeBand between neighbours in sorted order. A band
			// can therefore span more than LatitudeBand when every gap is small.
			if (k > 0 && centres[order[k - 1]].Z - centres[order[k]].Z > LatitudeBand)
				Close();

			bands.Add(order[k]);
		}

		// The last band has no following gap to close it.
		Close();

		var number = new int[centres.Count];
		for (var position = 0; position < by.Count; position++)
			number[by[position]] = position + 1;

		return number;
	}

	/// <summary>
	/// A cell's neighbours in order: the neighbour with the lowest number first,
	/// then the others counter-clockwise looking out from the centre, measured in
	/// the tangent plane from the direction of the first.
	/// </summary>
	private static int[] AroundCell(Double3 centre, List<(int Number, Double3 Centre)> around)
	{
		if (around.Count == 0)
			throw new InvalidOperationException("a cell without neighbours");

		// This sorts the caller's list in place.
		around.Sort((a, b) => a.Number.CompareTo(b.Number));

		var first = around[0];
		var cos = Double3.Dot(centre, first.Centre);

		// u is the first neighbour projected onto the tangent plane, so it sits at angle 0 and
		// sorts first. v = centre × u is u turned a quarter turn about the centre.
		var u = first.Centre - centre*cos;
		var v = Double3.Cross(centre, u);

		var rest = new List<(int Number, double X, double Y)>(around.Count - 1);

		for (var k = 1; k < around.Count; k++)
		{
			var other = around[k].Centre;
			// u and v are both perpendicular to the centre, so dotting with them gives
			// tangent-plane coordinates without first removing the normal part.
			rest.Add((around[k].Number, Double3.Dot(other, u), Double3.Dot(other, v)));
		}

		rest.Sort((a, b) => a.Number == b.Number ? 0 : CompareAngles(a.X, a.Y, b.X, b.Y));

		var ordered = new int[around.Count];
		ordered[0] = first.Number;

		for (var k = 0; k < rest.Count; k++)
			ordered[k + 1] = rest[k].Number;

		return ordered;
	}

	/// <summary>
	/// The point on the unit sphere along the normal of the plane through a, b and c:
	/// (b − a) × (c − a), normalized.
	/// </summary>
	private static Double3 Circumcentre(Double3 a, Double3 b, Double3 c)
		=> Normalize(Double3.Cross(b - a, c - a));

	/// <summary>
	/// The corner where a cell meets two consecutive neighbours: the circumcentre of
	/// the three cell centres, keyed by the three numbers rotated so that the lowest
	/// comes first.  A corner is computed once and handed to every cell that shares it.
	/// </summary>
	private static Double3 Corner(int settled, int first, int second,
		Dictionary<(int, int, int), Double3> corners, Double3[] centreOf)
	{
		// The key is rotated, not sorted, which keeps the cyclic order of the cell and its two
		// consecutive neighbours. That order fixes the sign of the cross product in Circumcentre,
		// and the reverse order gives the antipodal point. The three cells around a corner meet it
		// in the same cycle, so they build the same key.
		var key = settled < first && settled < second
			? (settled, first, second)
			: first < second && first < settled
				? (first, second, settled)
				: (second, settled, first);

		if (!corners.TryGetValue(key, out var corner))
			corners.Add(key, corner = Circumcentre(
				centreOf[key.Item1 - 1], centreOf[key.Item2 - 1], centreOf[key.Item3 - 1]));

		return corner;
	}
}
