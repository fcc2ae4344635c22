/*
 * Builds a dependency map of parameters on a WPF Canvas from a family snapshot. Draw rebuilds it
 * in a fixed order: it reads formula references into links, finds back edges by depth-first
 * search, splits connected groups, assigns rows by longest chain, then places and paints
 * everything. Each node is keyed by parameter name; Up holds the names its formula references and
 * Down holds the names whose formulas reference it. Parameters with neither go to Loners and are
 * not drawn. Node, Edge and Island objects keep their WPF elements, so Repaint can restyle
 * highlights for search, the picked chain and the open parameter without rebuilding. Until Draw
 * has run, Repaint and CenterOf have nothing to work on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Brasanix.Module.Formula.Engine;

namespace Brasanix.Module.Formula.Ui;

/// <summary>
/// Карта связей параметров по формулам: кто на кого ссылается.
///
/// Кубики строятся рядами от самых независимых к зависящим: ряд — это «длина
/// цепочки вниз», так что формула всегда смотрит вверх на ряды выше. В кубике
/// мелким — значение, заливкой и обводкой — состояние параметра, а по типу обводка:
/// тип — сплошная, экземпляр — пунктирная. Связи — сплошные кривые, пунктиром —
/// только круговые ссылки. Несвязанные параметры уходят в <see cref="Loners"/>.
/// </summary>
public sealed class LinkMap
{
    /// <summary>
    /// Names left out of the map because no known parameter references them and they reference
    /// none; refilled and sorted by current culture on each Draw.
    /// </summary>
    public List<string> Loners { get; private set; } = new();
    /// <summary>
    /// Search text read by Repaint. It is trimmed and matched as a case-insensitive substring of
    /// node names; empty or whitespace means no search filter.
    /// </summary>
    public string Find { get; set; } = "";
    /// <summary>
    /// Status line built by Repaint: counts for the picked node, or a note on the open one,
    /// otherwise empty.
    /// </summary>
    public string PickInfo { get; private set; } = "";

    /// <summary>
    /// Sizes in canvas units that every row and island size derives from, e.g. three nodes in a row
    /// take 3*(152+14)-14 = 484.
    /// </summary>
    const double NodeW = 152, NodeH = 40, GapX = 14, GapY = 46, Pad = 16;
    /// <summary>
    /// Island plate padding and gaps; CapH reserves a strip above each island's first row for its
    /// caption.
    /// </summary>
    const double IslandGap = 26, IslandPad = 12, CapH = 22;  // кусты
    readonly FamilySnapshot _snap;
    /// <summary>
    /// Gives a parameter's formula text by name; null or blank means the parameter references
    /// nothing.
    /// </summary>
    readonly Func<string, string> _formulaOf;
    readonly Func<ParamInfo, string> _valueOf;
    /// <summary>
    /// Resolves a brush by resource key such as Surface or Accent; every colour on the map goes
    /// through it.
    /// </summary>
    readonly Func<string, Brush> _brush;
    /// <summary>
    /// After Links only linked parameters remain here; ordinal keys, so names differing only by
    /// case are separate nodes.
    /// </summary>
    readonly Dictionary<string, Node> _nodes = new(StringComparer.Ordinal);
    /// <summary>
    /// Filled by DrawEdge so Repaint can restyle each curve.
    /// </summary>
    readonly List<Edge> _edges = [];
    /// <summary>
    /// Keys made by Pair(upper name, lower name) for edges that close a ring in the downward DFS.
    /// </summary>
    readonly HashSet<string> _back = new(StringComparer.Ordinal);    // рёбра, замыкающие кольцо
    /// <summary>
    /// Islands in packing order, largest first, set by Layout.
    /// </summary>
    List<Island> _boxes = [];

    public LinkMap(FamilySnapshot snap, Func<string, string> formulaOf,
        Func<ParamInfo, string> valueOf, Func<string, Brush> brush)
    {
        _snap = snap;
        _formulaOf = formulaOf;
        _valueOf = valueOf;
        _brush = brush;
    }

    /// <summary>
    /// Number of drawn nodes, loners excluded.
    /// </summary>
    public int Count => _nodes.Count;
    /// <summary>Кустов — связных групп (кроме одиночек). Больше одного — «это разные сети».</summary>
    public int Islands { get; private set; }
    /// <summary>
    /// Counts nodes flagged by MarkBackEdges, that is, ends of ring-closing edges.
    /// </summary>
    public int Cycles => _nodes.Values.Count(n => n.Cycle);
    public Size Size { get; private set; }
    /// <summary>Клик по кубику: имя параметра и признак двойного клика (открыть в редакторе).</summary>
    public event Action<string, bool>? Clicked;
    /// <summary>Нажат кубик — видна его цепь. `null` — цепочка видна без фильтра.</summary>
    public string? Pick { get; set; }
    /// <summary>Открытый в редакторе — чтобы дерево всегда было под рукой.</summary>
    public string? Here { get; set; }

    /// <summary>
    /// Every collection is cleared first, so repeated calls don't pile up nodes or edges. The steps
    /// must keep this order, since each reads what the previous one set: Levels needs _back, and
    /// Layout needs Island and Level.
    /// </summary>
    public Size Draw(Canvas canvas)
    {
        canvas.Children.Clear();
        _nodes.Clear();
        _edges.Clear();
        _back.Clear();
        Loners = [];

        Links();
        MarkBackEdges();
        SplitIslands();
        Levels();
        Layout();
        Paint(canvas);
        (canvas.Width, canvas.Height) = (Size.Width, Size.Height);
        return Size;
    }

    // ——— связи ———

    void Links()
    {
        // Every parameter gets a node before any formula is read, so references to parameters
        // later in the list still resolve.
        foreach (var p in _snap.Params)
            _nodes[p.Name] = new Node { Name = p.Name, P = p };

        foreach (var p in _snap.Params)
        {
            string? f = _formulaOf(p.Name);
            if (string.IsNullOrWhiteSpace(f)) continue;
            // Distinct keeps a formula that mentions a name twice from adding a duplicate link.
            foreach (string r in FormulaLexer.Refs(f, _snap).Distinct(StringComparer.Ordinal))
            {
                // Self-references and names outside the snapshot are ignored, so a parameter that
                // only references itself ends up a loner.
                if (r == p.Name || !_nodes.TryGetValue(r, out Node? up)) continue;
                _nodes[p.Name].Up.Add(r);
                up.Down.Add(p.Name);
            }
        }
        // ToList materialises the selection before entries are removed from the dictionary it
        // enumerates.
        foreach (var n in _nodes.Values.Where(n => n.Up.Count == 0 && n.Down.Count == 0).ToList())
        {
            Loners.Add(n.Name);
            _nodes.Remove(n.Name);
        }
        Loners.Sort(StringComparer.CurrentCulture);
    }

    /// <summary>DFS по связям «вниз»: встретил себя же — ребро назад, кольцо.</summary>
    void MarkBackEdges()
    {
        // 0 unvisited, 1 on the current DFS path, 2 finished.
        var color = new Dictionary<string, int>(StringComparer.Ordinal);   // 0/1/2
        foreach (var n in _nodes.Values) color[n.Name] = 0;
        // Starting roots in name order makes the same edge of a ring count as back on every Draw.
        foreach (var n in Ordered())
            if (color[n.Name] == 0) WalkDown(n, color);
    }

    void WalkDown(Node node, Dictionary<string, int> color)
    {
        color[node.Name] = 1;
        foreach (string d in node.Down)
        {
            if (!_nodes.TryGetValue(d, out Node? next)) continue;
            // Reaching a node still on the path means this edge closes a ring: the edge is
            // recorded and both its ends are flagged Cycle. Finished nodes are skipped without
            // marking.
            if (color[d] == 1) { _back.Add(Pair(node.Name, d)); node.Cycle = next.Cycle = true; }
            else if (color[d] == 0) WalkDown(next, color);
        }
        color[node.Name] = 2;
    }

    /// <summary>
    /// One string key per directed edge; the control-character separator keeps the two names apart.
    /// </summary>
    static string Pair(string from, string to) => $"{from}\x01{to}";

    IEnumerable<Node> Ordered() => _nodes.Values.OrderBy(n => n.Name, StringComparer.CurrentCulture);

    /// <summary>Кусты — связные по связям группы: каждый раскладывается отдельно.</summary>
    void SplitIslands()
    {
        // -1 means unassigned; island numbers follow the name order of each group's first member.
        foreach (var n in _nodes.Values) n.Island = -1;
        Islands = 0;
        foreach (var start in Ordered())
        {
            if (start.Island >= 0) continue;
            var queue = new Queue<Node>();
            start.Island = Islands;
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                Node n = queue.Dequeue();
                // Both directions are followed, so an island is a connected group regardless of
                // edge direction.
                foreach (string name in n.Up.Concat(n.Down))
                {
                    if (!_nodes.TryGetValue(name, out Node? next) || next.Island >= 0) continue;
                    next.Island = Islands;
                    queue.Enqueue(next);
                }
            }
            Islands++;
        }
    }

    /// <summary>Ряд = длина цепочки вниз. Рёбра назад не считаются, так ряд есть всегда.</summary>
    void Levels()
    {
        // Longest-path relaxation: a node's level is one more than its highest parent, back edges
        // excluded. Example: B references A, and C references B and A; then A is 0, B is 1, and C
        // is max(1+1, 0+1) = 2. Skipping back edges leaves no rings, so levels settle, and the
        // pass cap bounds the loop.
        foreach (var n in _nodes.Values) n.Level = 0;
        bool changed = true;
        for (int pass = 0; changed && pass <= _nodes.Count; pass++)
        {
            changed = false;
            foreach (var n in _nodes.Values)
            {
                int want = 0;
                foreach (string u in n.Up)
                    if (!_back.Contains(Pair(u, n.Name)) && _nodes.TryGetValue(u, out Node? up) && up.Level + 1 > want)
                        want = up.Level + 1;
                if (want > n.Level) { n.Level = want; changed = true; }
            }
        }
    }

    /// <summary>
    /// Куст → ряды по уровню, ряды распутываются и ставятся по центру куста. Кусты
    /// идут от крупных к мелким и укладываются в <see cref="Pack"/>.
    /// </summary>
    void Layout()
    {
        _boxes = [];
        // Empty map: zero size and no islands; Paint and Repaint also return early on it.
        if (_nodes.Count == 0) { Size = new Size(0, 0); return; }

        for (int i = 0; i < Islands; i++)
        {
            var part = _nodes.Values.Where(n => n.Island == i).ToList();
            // One row per level from 0 to the island's highest level, each row first ordered by
            // name.
            int span = part.Max(n => n.Level);
            var rows = new List<List<Node>>();
            for (int level = 0; level <= span; level++)
                rows.Add(part.Where(n => n.Level == level)
                    .OrderBy(n => n.Name, StringComparer.CurrentCulture).ToList());
            Untangle(rows);
            // Width comes from the fullest row and height from the row count; two rows give
            // 2*(40+46)-46 = 126.
            _boxes.Add(new Island
            {
                Rows = rows,
                W = rows.Max(r => r.Count) * (NodeW + GapX) - GapX,
                H = rows.Count * (NodeH + GapY) - GapY
            });
        }
        // Islands with more nodes, then more rows, are packed first.
        _boxes = _boxes.OrderByDescending(b => b.Rows.Sum(r => r.Count))
            .ThenByDescending(b => b.Rows.Count).ToList();
        Pack();

        foreach (var box in _boxes)
        {
            for (int y = 0; y < box.Rows.Count; y++)
            {
                List<Node> row = box.Rows[y];
                double rowW = row.Count * (NodeW + GapX) - GapX;
                double x = box.X + (box.W - rowW) / 2;   // внутри куста ряд — по центру
                for (int i = 0; i < row.Count; i++)
                {
                    row[i].X = x + i * (NodeW + GapX);
                    // CapH leaves the caption strip above the first row.
                    row[i].Y = box.Y + CapH + y * (NodeH + GapY);
                }
            }
        }
        // The right and bottom edges of the farthest islands, plus plate padding and the outer
        // margin.
        Size = new Size(_boxes.Max(b => b.X + b.W) + IslandPad + Pad,
                        _boxes.Max(b => b.Y + CapH + b.H) + IslandPad + Pad);
    }

    /// <summary>
    /// Кусты укладываются строками слева направо: ширина строки — не меньше самого
    /// широкого куста и около корня из общей площади с запасом. Не влезший куст
    /// переносится на следующую строку.
    /// </summary>
    void Pack()
    {
        const double lineGap = 24;
        // Total area each island needs with caption and gaps. The line width is the square root of
        // 1.9 times this, but never less than the widest island. Example: one island of 484 by 126
        // gives 510*174 = 88740, and sqrt(168606) is about 411, so width is 484.
        double square = _boxes.Sum(b => (b.W + IslandGap) * (b.H + CapH + IslandGap));
        double width = Math.Max(_boxes.Max(b => b.W), Math.Sqrt(square * 1.9));
        double left = Pad + IslandPad, x = left, y = left, rowH = 0;
        foreach (Island box in _boxes)
        {
            // The first island in a line is always placed even if it overflows; later ones wrap
            // once their right edge would pass width. Each new line starts below the tallest
            // island of the previous line plus both gaps.
            if (x > left && x + box.W > width) { x = left; y += rowH + IslandGap + lineGap; rowH = 0; }
            box.X = x; box.Y = y;
            x += box.W + IslandGap + lineGap;
            rowH = Math.Max(rowH, box.H + CapH);
        }
    }

    /// <summary>
    /// Три прохода вниз и обратно вверх: место кубика — среднее мест его соседей в
    /// соседнем ряду, при равенстве — по имени. Без соседей кубик держит своё место.
    /// </summary>
    static void Untangle(List<List<Node>> rows)
    {
        // Each node's current index within its row; Mark rebuilds it after each sweep.
        var place = new Dictionary<string, double>(StringComparer.Ordinal);
        void Mark() { place.Clear(); foreach (var r in rows) for (int i = 0; i < r.Count; i++) place[r[i].Name] = i; }

        Mark();
        for (int pass = 0; pass < 3; pass++)
        {
            // The downward sweep orders each row by the mean index of its Up links, and the upward
            // sweep then uses Down links. Indices are read from place as it stood when the sweep
            // began, since Mark runs only after all rows.
            for (int r = 1; r < rows.Count; r++)
                rows[r] = Sorted(rows[r], n => Middle(n.Up, place, place[n.Name]));
            Mark();
            for (int r = rows.Count - 2; r >= 0; r--)
                rows[r] = Sorted(rows[r], n => Middle(n.Down, place, place[n.Name]));
            Mark();
        }
    }

    /// <summary>
    /// The tie-break by name keeps the order repeatable when averages match.
    /// </summary>
    static List<Node> Sorted(List<Node> row, Func<Node, double> key)
        => row.OrderBy(key).ThenBy(n => n.Name, StringComparer.CurrentCulture).ToList();

    /// <summary>
    /// Averages the indices of linked nodes, e.g. links at 0 and 3 give 1.5. With no links the
    /// node's own index is its key, so it stays put.
    /// </summary>
    static double Middle(List<string> links, Dictionary<string, double> place, double fallback)
    {
        double sum = 0;
        int seen = 0;
        foreach (string l in links)
            if (place.TryGetValue(l, out double p)) { sum += p; seen++; }
        return seen == 0 ? fallback : sum / seen;
    }

    // ——— рисунок ———

    void Paint(Canvas canvas)
    {
        if (_nodes.Count == 0) return;
        // Plates first, then curves, then nodes: Canvas draws later children on top, so nodes
        // cover the ends of edges.
        for (int i = 0; i < _boxes.Count; i++)
            DrawIsland(canvas, _boxes[i], i);

        foreach (var n in Ordered())
            foreach (string u in n.Up)
                if (_nodes.TryGetValue(u, out Node? up))
                    DrawEdge(canvas, up, n, _back.Contains(Pair(u, n.Name)));

        foreach (var n in Ordered())
            DrawNode(canvas, n);
        // Fills and strokes are left to Repaint, which applies the current Find, Pick and Here.
        Repaint();
    }

    void DrawIsland(Canvas canvas, Island box, int index)
    {
        var plate = new Rectangle
        {
            Width = box.W + IslandPad * 2, Height = box.H + CapH + IslandPad * 2,
            RadiusX = 6, RadiusY = 6,
            Fill = _brush("Surface"), Stroke = _brush("CardLine"), StrokeThickness = 1,
        };
        Canvas.SetLeft(plate, box.X - IslandPad);
        Canvas.SetTop(plate, box.Y - IslandPad);
        canvas.Children.Add(plate);
        // A lone island gets no caption.
        if (_boxes.Count < 2) return;

        int count = box.Rows.Sum(r => r.Count);
        var head = new TextBlock
        {
            Text = $"Куст {index + 1} · {count} {Word(count)}",
            FontFamily = new FontFamily("Segoe UI"), FontSize = 11,
            Foreground = _brush("Text3"),
        };
        Canvas.SetLeft(head, box.X);
        Canvas.SetTop(head, box.Y);
        canvas.Children.Add(head);
    }

    /// <summary>
    /// Russian plural of the word for parameter: 1 and 21 take the singular, 2–4 and 22 take the
    /// few form, and 11–14 and everything else take the many form.
    /// </summary>
    static string Word(int count)
    {
        int mod = count % 100, last = count % 10;
        if (mod is >= 11 and <= 14) return "параметров";
        return last == 1 ? "параметр" : last is >= 2 and <= 4 ? "параметра" : "параметров";
    }

    void DrawEdge(Canvas canvas, Node from, Node to, bool back)
    {
        // Runs from the bottom centre of the referenced node to the top centre of the referencing
        // one; both control points at mid-height give an S-shaped curve.
        double x0 = from.X + NodeW / 2, y0 = from.Y + NodeH;
        double x1 = to.X + NodeW / 2, y1 = to.Y;
        double mid = (y0 + y1) / 2;
        var fig = new PathFigure { StartPoint = new Point(x0, y0) };
        fig.Segments.Add(new BezierSegment(new Point(x0, mid), new Point(x1, mid), new Point(x1, y1), true));
        var geo = new PathGeometry();
        geo.Figures.Add(fig);
        var p = new Path { Data = geo, StrokeThickness = 1 };
        // Dashes mark ring-closing edges; colour is set later by Repaint.
        if (back) p.StrokeDashArray = [3, 2];
        canvas.Children.Add(p);
        _edges.Add(new Edge { From = from.Name, To = to.Name, Back = back, Ui = p });
    }

    void DrawNode(Canvas canvas, Node n)
    {
        var body = new Rectangle { RadiusX = 6, RadiusY = 6, StrokeThickness = 1 };
        if (n.P.IsInstance) body.StrokeDashArray = [3, 2];   // экземпляр — пунктир, тип — сплошная

        var cap = new TextBlock
        {
            Text = Shorten(n.Name, 20),
            FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        var val = new TextBlock
        {
            Text = _valueOf(n.P), FontFamily = new FontFamily("Segoe UI"), FontSize = 10,
            Margin = new Thickness(0, 1, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis
        };
        var stack = new StackPanel { Margin = new Thickness(9, 0, 9, 0), VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(cap);
        stack.Children.Add(val);

        // Tag carries the name for Node_Down; the handler sits on the grid, so presses on the text
        // and on the border both count.
        var grid = new Grid
        {
            Width = NodeW, Height = NodeH, Cursor = Cursors.Hand,
            ToolTip = Hint(n), Tag = n.Name
        };
        grid.Children.Add(body);
        grid.Children.Add(stack);
        grid.MouseLeftButtonDown += Node_Down;
        Canvas.SetLeft(grid, n.X);
        Canvas.SetTop(grid, n.Y);
        canvas.Children.Add(grid);

        // Kept so Repaint can restyle these elements in place.
        n.Ui = grid;
        n.Body = body;
        n.Cap = cap;
        n.Val = val;
    }

    /// <summary>
    /// Cuts to max-1 characters plus an ellipsis, so a 25-character name with max 20 becomes 19
    /// characters plus '…'.
    /// </summary>
    static string Shorten(string s, int max) => !string.IsNullOrEmpty(s) && s.Length > max ? s[..(max - 1)] + "…" : s;

    /// <summary>
    /// Tooltip text: name, kind and scope, value, the formula cut to 90 characters if there is one,
    /// direct link counts, the ring flag and click help.
    /// </summary>
    string Hint(Node n)
    {
        string kind = FormulaFacts.KindName(n.P.Kind) + (n.P.IsInstance ? " · экземпляр" : " · тип");
        string formula = FormulaDiagnostics.OneLine(_formulaOf(n.Name));
        string text = $"{n.Name}\n{kind} · {_valueOf(n.P)}";
        if (formula.Length > 0) text += $"\n= {Shorten(formula, 90)}";
        text += $"\nиспользует: {n.Up.Count} · влияет на: {n.Down.Count}";
        if (n.Cycle) text += "\nкруговая ссылка";
        return text + "\n\nклик — вся цепь · двойной клик — открыть в редакторе";
    }

    void Node_Down(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not string name) return;
        // Handled stops the press from reaching the canvas and its parents.
        e.Handled = true;
        // Only single clicks toggle Pick, and the same name again clears it; a double click
        // therefore keeps whatever its first press chose.
        bool edit = e.ClickCount >= 2;
        if (!edit) Pick = Pick == name ? null : name;
        Repaint();
        // Listeners get the name after highlights are already updated.
        Clicked?.Invoke(name, edit);
    }

    /// <summary>
    /// Подсветка: поиск, выбранная цепь (всё, что выше и ниже выбранного) и открытый
    /// в редакторе параметр. Итог по выбранному — в <see cref="PickInfo"/>.
    /// </summary>
    public void Repaint()
    {
        if (_nodes.Count == 0) { PickInfo = ""; return; }
        HashSet<string>? chain = null;
        // A pick that is not on the current map, for instance after a redraw without it, is
        // cleared.
        if (!string.IsNullOrEmpty(Pick) && _nodes.ContainsKey(Pick)) chain = ChainOf(Pick);
        else Pick = null;
        string find = (Find ?? "").Trim();
        HashSet<string>? match = find.Length == 0
            ? null
            : new HashSet<string>(_nodes.Keys
                .Where(k => k.IndexOf(find, StringComparison.CurrentCultureIgnoreCase) >= 0), StringComparer.Ordinal);

        foreach (var n in _nodes.Values)
        {
            // A node stays fully opaque only if it passes both the chain filter and the search
            // filter; an absent filter lets everything through.
            bool live = (chain == null || chain.Contains(n.Name))
                && (match == null || match.Contains(n.Name));
            bool picked = n.Name == Pick || n.Name == Here;
            bool hit = match != null && match.Contains(n.Name);
            n.Ui.Opacity = live ? 1 : 0.28;
            // Fill precedence: picked or open first, then ring, then nodes without Up get
            // Surface2.
            n.Body.Fill = _brush(picked ? "AccentTint" : n.Cycle ? "ErrTint" : n.Up.Count == 0 ? "Surface2" : "Surface");
            n.Body.Stroke = _brush(picked || hit ? "Accent" : n.Cycle ? "ErrLine" : "Border2");
            n.Body.StrokeThickness = picked || hit ? 1.6 : 1;
            n.Cap.Foreground = _brush(picked ? "Accent" : n.Cycle ? "SevError" : "Text1");
            // Value text of '—' or 'ошибка' is shown in the error colour.
            n.Val.Foreground = _brush(n.Val.Text is "—" or "ошибка" ? "SevError" : "Text3");
        }
        foreach (var e in _edges)
        {
            // Edges light up only when both ends are in the chain, and search never dims them.
            // Back edges keep the error colour in every state.
            bool live = chain == null || chain.Contains(e.From) && chain.Contains(e.To);
            e.Ui.Opacity = live ? 1 : 0.2;
            e.Ui.Stroke = _brush(e.Back ? "SevError" : live && chain != null ? "AccentSoft" : "Dot");
            e.Ui.StrokeThickness = live && chain != null ? 1.4 : 1;
        }
        // Reach runs again here for the counts, which include indirect links.
        PickInfo = Pick != null
            ? $"«{Pick}» · использует {Reach(Pick, n => n.Up).Count} · влияет на {Reach(Pick, n => n.Down).Count}"
            : Here != null && _nodes.ContainsKey(Here)
                ? $"«{Here}» — открыт в редакторе"
                : "";
    }

    /// <summary>
    /// The picked node plus everything it depends on and everything that depends on it,
    /// transitively; nodes sharing only a parent are left out.
    /// </summary>
    HashSet<string> ChainOf(string name)
    {
        var set = new HashSet<string>(StringComparer.Ordinal) { name };
        foreach (string n in Reach(name, x => x.Up)) set.Add(n);
        foreach (string n in Reach(name, x => x.Down)) set.Add(n);
        return set;
    }

    HashSet<string> Reach(string name, Func<Node, List<string>> side)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Breadth-first walk along one side. The start is never added, even when a ring leads back
        // to it, so counts exclude the node itself.
        var queue = new Queue<string>([name]);
        while (queue.Count > 0)
        {
            if (!_nodes.TryGetValue(queue.Dequeue(), out Node? n)) continue;
            foreach (string next in side(n))
                if (next != name && seen.Add(next)) queue.Enqueue(next);
        }
        return seen;
    }

    /// <summary>
    /// First flagged node in name order, or null.
    /// </summary>
    public string? FirstCycle => Ordered().FirstOrDefault(n => n.Cycle)?.Name;

    /// <summary>
    /// Centre in canvas coordinates; null for unknown names and for loners.
    /// </summary>
    public Point? CenterOf(string? name)
        => name != null && _nodes.TryGetValue(name, out Node? n) ? new Point(n.X + NodeW / 2, n.Y + NodeH / 2) : null;

    // ——— данные ———

    sealed class Node
    {
        public string Name = "";
        public ParamInfo P = null!;
        public int Level, Island;
        public double X, Y;
        /// <summary>
        /// Names of referenced (Up) and referencing (Down) parameters; self-links never appear.
        /// </summary>
        public readonly List<string> Up = [], Down = [];
        public bool Cycle;
        /// <summary>
        /// Set by DrawNode; null until Paint runs.
        /// </summary>
        public Grid Ui = null!;
        public Rectangle Body = null!;
        public TextBlock Cap = null!, Val = null!;
    }

    sealed class Edge
    {
        public string From = "", To = "";
        /// <summary>
        /// True for ring-closing edges, which are drawn dashed.
        /// </summary>
        public bool Back;
        public Path Ui = null!;
    }

    sealed class Island
    {
        public List<List<Node>> Rows = [];
        /// <summary>
        /// X and Y are the island's top-left corner inside its plate; W and H exclude CapH and
        /// padding.
        /// </summary>
        public double X, Y, W, H;
    }
}
