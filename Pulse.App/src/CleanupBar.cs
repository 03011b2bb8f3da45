/*
 * Lays out and draws one row of blocks, one for the bytes each scanned item can clean and one for
 * the bytes it has freed, with a measuring edge, a size scale and a hover caption in the strip
 * below. Item and collection change events are gathered through Queue into one Place pass. Place
 * turns sizes into widths with Widths, then animates every block from where it stands now to its
 * new place through the Phase property. OnRender reads Phase and Focus on each frame. The nested
 * Hot class holds a single highlighted item that this bar and any row with PointsAt set share, and
 * a click on the bar toggles that item.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Pulse.Core;

namespace Pulse.App;

// Витрина результата уборки: размер каждой категории до и после, одна полоса.

public sealed class CleanupBar : FrameworkElement
{
	/// <summary>
	/// Gap is the space between neighbouring blocks, MinBlock is the narrowest width a nonzero
	/// block gets, and LabelPad is the clear margin a label needs on each side before it is drawn.
	/// </summary>
	private const double Gap = 2, MinBlock = 3, LabelPad = 8;
	/// <summary>
	/// Opacity of the blocks that are not pointed at once Focus reaches 1. Focus 0.5 gives 1 - 0.62
	/// * 0.5 = 0.69.
	/// </summary>
	private const double Dimmed = 0.38;

	public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
		nameof(ItemsSource), typeof(IEnumerable), typeof(CleanupBar),
		new PropertyMetadata(null, (d, e) => ((CleanupBar)d).OnSourceChanged(e)));
	/// <summary>
	/// Sizes change the measured height, so they also set AffectsMeasure. Brushes only trigger a
	/// redraw.
	/// </summary>
	public static readonly DependencyProperty BarHeightProperty = Register(nameof(BarHeight), 26.0, measure: true);
	public static readonly DependencyProperty LipProperty = Register(nameof(Lip), 4.0, measure: true);
	public static readonly DependencyProperty StripHeightProperty = Register(nameof(StripHeight), 22.0, measure: true);
	/// <summary>
	/// Added with Inherits, so the bar takes the font of its ancestors unless it is set here.
	/// </summary>
	public static readonly DependencyProperty FontFamilyProperty = TextElement.FontFamilyProperty.AddOwner(
		typeof(CleanupBar), new FrameworkPropertyMetadata(SystemFonts.MessageFontFamily,
			FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));
	public static readonly DependencyProperty SolidProperty = Register(nameof(Solid), (Brush)Brushes.White);
	public static readonly DependencyProperty OnSolidProperty = Register(nameof(OnSolid), (Brush)Brushes.Black);
	public static readonly DependencyProperty OutlineProperty = Register(nameof(Outline), (Brush)Brushes.Gray);
	public static readonly DependencyProperty TextProperty = Register(nameof(Text), (Brush)Brushes.White);
	public static readonly DependencyProperty RuleProperty = Register(nameof(Rule), (Brush)Brushes.Gray);
	public static readonly DependencyProperty FreedProperty = Register(nameof(Freed), (Brush)Brushes.Transparent);
	public static readonly DependencyProperty FreedEdgeProperty = Register(nameof(FreedEdge), (Brush)Brushes.White);
	public static readonly DependencyProperty FreedTextProperty = Register(nameof(FreedText), (Brush)Brushes.White);
	public static readonly DependencyProperty LiveProperty = Register(nameof(Live), (Brush)Brushes.White);

	/// <summary>
	/// Every property registered here redraws on change. Measure is invalidated only when measure
	/// is set.
	/// </summary>
	private static DependencyProperty Register<T>(string name, T fallback, bool measure = false) =>
		DependencyProperty.Register(name, typeof(T), typeof(CleanupBar),
			new FrameworkPropertyMetadata(fallback,
				FrameworkPropertyMetadataOptions.AffectsRender |
				(measure ? FrameworkPropertyMetadataOptions.AffectsMeasure : default)));

	public IEnumerable ItemsSource
	{
		get => (IEnumerable)GetValue(ItemsSourceProperty);
		set => SetValue(ItemsSourceProperty, value);
	}
	public double BarHeight { get => (double)GetValue(BarHeightProperty); set => SetValue(BarHeightProperty, value); }
	public double Lip { get => (double)GetValue(LipProperty); set => SetValue(LipProperty, value); }
	public double StripHeight { get => (double)GetValue(StripHeightProperty); set => SetValue(StripHeightProperty, value); }
	public FontFamily FontFamily { get => (FontFamily)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
	public Brush Solid { get => (Brush)GetValue(SolidProperty); set => SetValue(SolidProperty, value); }
	public Brush OnSolid { get => (Brush)GetValue(OnSolidProperty); set => SetValue(OnSolidProperty, value); }
	public Brush Outline { get => (Brush)GetValue(OutlineProperty); set => SetValue(OutlineProperty, value); }
	public Brush Text { get => (Brush)GetValue(TextProperty); set => SetValue(TextProperty, value); }
	public Brush Rule { get => (Brush)GetValue(RuleProperty); set => SetValue(RuleProperty, value); }
	public Brush Freed { get => (Brush)GetValue(FreedProperty); set => SetValue(FreedProperty, value); }
	public Brush FreedEdge { get => (Brush)GetValue(FreedEdgeProperty); set => SetValue(FreedEdgeProperty, value); }
	public Brush FreedText { get => (Brush)GetValue(FreedTextProperty); set => SetValue(FreedTextProperty, value); }
	public Brush Live { get => (Brush)GetValue(LiveProperty); set => SetValue(LiveProperty, value); }

	/// <summary>
	/// Private animatable values. Phase runs toward 1 between a block's From and To layout, and
	/// Focus fades the dimming, pointer and caption in and out. Both redraw on every animation
	/// tick.
	/// </summary>
	private static readonly DependencyProperty PhaseProperty = Register("Phase", 1.0);
	private static readonly DependencyProperty FocusProperty = Register("Focus", 0.0);

	// Блок, с которым связана строка. Один и тот же элемент для убираемых
	// и освобождённых, поэтому адресуется объект и сторона вместе.
	private sealed class Block
	{
		/// <summary>
		/// A block is identified by the pair Item and IsFreed, so an item whose bytes were both
		/// found and freed has two blocks, kept next to each other.
		/// </summary>
		public readonly CleanupItemViewModel Item;
		public readonly bool IsFreed;
		public double FromX, FromW;
		public double FromFill;
		public double ToX, ToW;
		public double ToFill;
		public bool Leaving;
		public Block(CleanupItemViewModel item, bool freed) { Item = item; IsFreed = freed; }
		/// <summary>
		/// Linear interpolation. At t = 0 it gives the From value and at t = 1 the To value. For
		/// example FromX 10, ToX 50, t 0.25 gives 20.
		/// </summary>
		public double X(double t) => FromX + (ToX - FromX) * t;
		public double W(double t) => FromW + (ToW - FromW) * t;
		public double Fill(double t) => FromFill + (ToFill - FromFill) * t;
		/// <summary>
		/// Called once an animation has ended, so the next Place starts from the resting layout.
		/// </summary>
		public void Rest() { FromX = ToX; FromW = ToW; FromFill = ToFill; }
	}

	private readonly List<Block> _blocks = [];
	/// <summary>
	/// The items whose PropertyChanged this bar is subscribed to. Watch keeps this list so it can
	/// detach from exactly these, even after the source has changed.
	/// </summary>
	private readonly List<CleanupItemViewModel> _watched = [];
	private INotifyCollectionChanged? _collection;
	private CleanupItemViewModel? _pointed;
	/// <summary>
	/// Start and target of the measuring edge in DIPs, interpolated by Phase in the same way as the
	/// blocks.
	/// </summary>
	private double _edgeFrom, _edgeTo;
	/// <summary>
	/// Sum of every side, found and freed, in bytes. The scale maps 0 to _total onto the full
	/// width.
	/// </summary>
	private long _total;
	/// <summary>
	/// True while at least one item is not yet scanned. It keeps the blocks inside the measured
	/// part and hides the scale.
	/// </summary>
	private bool _filling;

	public CleanupBar()
	{
		SnapsToDevicePixels = true;
		// Subscriptions are made only while the element is loaded. Unloaded detaches them, so the
		// items' events no longer reference a bar that has left the tree.
		Loaded += (_, _) => { Watch(true); Place(animate: false); Follow(); };
		Unloaded += (_, _) => Watch(false);
	}

	protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);

	private sealed class Peer(CleanupBar owner) : FrameworkElementAutomationPeer(owner)
	{
		/// <summary>
		/// Reported as an image with content, since the bar has no children for automation to walk.
		/// </summary>
		protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Image;
		protected override string GetClassNameCore() => "CleanupBar";
		protected override bool IsContentElementCore() => true;
	}

	// ---- Значения ------------------------------------------------------

	private IEnumerable<CleanupItemViewModel> Items => ItemsSource?.OfType<CleanupItemViewModel>() ?? [];

	/// <summary>
	/// Before loading, the Loaded handler does this work. Swapping the source jumps to the new
	/// layout without animating.
	/// </summary>
	private void OnSourceChanged(DependencyPropertyChangedEventArgs e)
	{
		if (!IsLoaded) return;
		Watch(true);
		Place(animate: false);
	}

	/// <summary>
	/// Always detaches everything first, so repeated calls never double-subscribe. With on = false
	/// it only detaches.
	/// </summary>
	private void Watch(bool on)
	{
		if (_collection is not null) _collection.CollectionChanged -= OnCollectionChanged;
		foreach (var item in _watched) item.PropertyChanged -= OnItemChanged;
		_watched.Clear();
		_collection = null;
		if (!on) return;

		_collection = ItemsSource as INotifyCollectionChanged;
		if (_collection is not null) _collection.CollectionChanged += OnCollectionChanged;
		foreach (var item in Items)
		{
			item.PropertyChanged += OnItemChanged;
			_watched.Add(item);
		}
	}

	private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
	{
		// Re-subscribes to the whole current list, so added items are watched and removed ones are
		// dropped, then schedules one layout.
		Watch(true);
		Queue();
	}

	private void OnItemChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		switch (e.PropertyName)
		{
			// A hot change touches only the highlight, not the sizes, so no relayout is queued.
			case nameof(CleanupItemViewModel.IsHot):
				Follow();
				return;
			case nameof(CleanupItemViewModel.Bytes):
			case nameof(CleanupItemViewModel.IsScanned):
			case nameof(CleanupItemViewModel.IsSelected):
			case nameof(CleanupItemViewModel.FreedBytes):
				Queue();
				break;
		}
	}

	// Изменения приходят по одному; уложенные в очередь и сведённые
	// вместе, они меняют картинку одним проходом.
	private bool _queued;
	/// <summary>
	/// Posts at most one Place per burst. Every change that arrives before the posted call runs is
	/// covered by that single pass.
	/// </summary>
	private void Queue()
	{
		if (_queued) return;
		_queued = true;
		Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
		{
			_queued = false;
			// The element may have been unloaded while the call waited in the queue.
			if (IsLoaded) Place(animate: true);
		}));
	}

	// ---- Расчёт раскладки ----------------------------------------------

	protected override Size MeasureOverride(Size availableSize) =>
		new(double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width,
			BarHeight + Lip + StripHeight);

	/// <summary>
	/// A new width rescales every block, so the layout jumps rather than animates. A height change
	/// leaves the widths alone.
	/// </summary>
	protected override void OnRenderSizeChanged(SizeChangedInfo info)
	{
		base.OnRenderSizeChanged(info);
		if (info.WidthChanged) Place(animate: false);
	}

	/// <summary>
	/// Rebuilds the target layout and either animates into it or snaps to it. The From values are
	/// captured first, so a change that arrives mid-animation continues from the visible position
	/// instead of jumping back.
	/// </summary>
	private void Place(bool animate)
	{
		// Всё, что уже видно, двигается от того, где оно сейчас стоит.
		var phase = (double)GetValue(PhaseProperty);
		foreach (var b in _blocks)
		{
			b.FromX = b.X(phase);
			b.FromW = b.W(phase);
			b.FromFill = b.Fill(phase);
		}
		// The measuring edge gets the same snapshot as the blocks.
		_edgeFrom += (_edgeTo - _edgeFrom) * phase;

		// Сторона по строке и её физическая величина.
		var items = Items.ToList();
		// Each item adds a found side only after it is scanned and a freed side whenever it freed
		// anything. Zero sizes never get a block.
		var sides = new List<(CleanupItemViewModel Item, bool Freed, long Value)>();
		foreach (var item in items)
		{
			if (item.IsScanned && item.Bytes > 0) sides.Add((item, false, item.Bytes));
			if (item.FreedBytes > 0) sides.Add((item, true, item.FreedBytes));
		}
		_total = sides.Sum(s => s.Value);

		var measured = items.Count(i => i.IsScanned);
		_filling = measured < items.Count;
		var width = ActualWidth;
		// While filling, the blocks share only the measured fraction of the width. With 400 DIPs,
		// 4 items and 3 scanned, they are packed into 300 and the edge sits at 300.
		var lastEdge = items.Count == 0 ? 0 : width * measured / items.Count;
		_edgeTo = _filling ? lastEdge : width;
		var widths = Widths([.. sides.Select(s => (double)s.Value)], lastEdge);

		var next = new List<Block>(sides.Count);
		var x = 0.0;
		for (var i = 0; i < sides.Count; i++)
		{
			var item = sides[i].Item;
			var freed = sides[i].Freed;
			// An existing block for the same item and side is reused, which is what lets it slide
			// from its old place instead of appearing anew.
			var block = _blocks.FirstOrDefault(b => b.Item == item && b.IsFreed == freed)
				?? new Block(item, freed)
				{
					// Новый блок рождается пустым на своём месте, а не во весь рост.
					FromX = x, FromW = 0, FromFill = item.IsSelected ? 1 : 0,
				};
			block.Leaving = false;

			block.ToX = x;
			block.ToW = widths[i];
			block.ToFill = item.IsSelected ? 1 : 0;

			next.Add(block);
			// Blocks are packed left to right with Gap between them. Widths has already subtracted
			// those gaps from the budget.
			x += widths[i] + Gap;
		}

		// Ушедший блок остаётся рисоваться до конца, сжимаясь до нуля, а не
		// исчезает с незаполненным местом.
		foreach (var block in _blocks.Where(b => !next.Contains(b)))
			if (animate && block.FromW >= 0.5)
			{
				// Shrinks in place to zero width. Leaving blocks are appended after the live ones
				// and are dropped in Settle.
				block.Leaving = true;
				block.ToX = block.FromX;
				block.ToW = 0;
				next.Add(block);
			}

		_blocks.Clear();
		_blocks.AddRange(next);

		// Settle is passed to Motion.To. When not animating, Phase is forced to 1 and Settle runs
		// at once, which also discards leaving blocks.
		if (animate && IsVisible)
			Motion.To(this, PhaseProperty, 1, 300, Motion.OutStrong, 0, 0, Settle);
		else
		{
			BeginAnimation(PhaseProperty, null);
			SetValue(PhaseProperty, 1.0);
			Settle();
		}
		InvalidateVisual();
	}

	private void Settle()
	{
		// Does nothing unless Phase has reached 1, so leaving blocks keep being drawn until the
		// motion is done.
		if ((double)GetValue(PhaseProperty) < 1) return;
		_blocks.RemoveAll(b => b.Leaving);
		foreach (var block in _blocks) block.Rest();
		_edgeFrom = _edgeTo;
	}

	/// <summary>
	/// Proportional widths with a floor. Items whose share would fall below MinBlock are fixed at
	/// MinBlock, and the rest divide what remains, repeating until no new item drops below.
	/// Example: sizes 1000, 10, 990 in 300 DIPs give a budget of 296. The 10 comes to 1.48 and is
	/// fixed at 3, then the others split 293 into 147.2 and 145.8.
	/// </summary>
	private static List<double> Widths(List<double> sizes, double width)
	{
		var result = new List<double>(new double[sizes.Count]);
		var budget = width - Gap * (sizes.Count - 1);
		// With no sizes, or gaps that use up the whole width, every width stays 0.
		if (sizes.Count == 0 || budget <= 0) return result;

		var small = new bool[sizes.Count];
		for (var round = 0; round < sizes.Count; round++)
		{
			// Floored blocks first take their MinBlock each from the budget. Only unfloored bytes
			// share the rest.
			var available = budget - small.Count(s => s) * MinBlock;
			var bytes = sizes.Where((_, i) => !small[i]).Sum();
			var changed = false;
			for (var i = 0; i < sizes.Count; i++)
			{
				if (small[i]) continue;
				if (bytes <= 0 || sizes[i] / bytes * available < MinBlock) { small[i] = true; changed = true; }
			}
			// Any newly floored item changes available and bytes, so shares are recomputed in a
			// new round. Each round floors at least one item, so the loop ends within sizes.Count
			// rounds.
			if (changed) continue;

			for (var i = 0; i < sizes.Count; i++)
				result[i] = small[i] ? MinBlock : sizes[i] / bytes * available;
			return result;
		}

		// Если так не стало, сколько бы маленьких ни отделили, пропорция
		// не помогает, и блоки становятся равными.
		for (var i = 0; i < sizes.Count; i++) result[i] = Math.Max(0, budget / sizes.Count);
		return result;
	}

	// ---- Куда указывает строка -----------------------------------------

	private void Follow()
	{
		// Only one item is hot at a time through Hot, so the first hot item is the one pointed at.
		// When none is, _pointed keeps its last value so the caption can fade out.
		var hot = Items.FirstOrDefault(i => i.IsHot);
		if (hot is not null)
		{
			_pointed = hot;
			Motion.To(this, FocusProperty, 1, 130);
		}
		else Motion.To(this, FocusProperty, 0, 200);
		InvalidateVisual();
	}

	private Block? _pressed;

	protected override void OnMouseMove(MouseEventArgs e)
	{
		base.OnMouseMove(e);
		var block = BlockAt(e.GetPosition(this));
		if (block is null) Hot.Leave(this); else Hot.Enter(this, block.Item);
		// The hand cursor appears only over blocks whose item can be toggled.
		Cursor = block?.Item.CanTick == true ? Cursors.Hand : null;
	}

	protected override void OnMouseLeave(MouseEventArgs e)
	{
		base.OnMouseLeave(e);
		Hot.Leave(this);
		// Leaving the bar cancels a press, so releasing later over a block does not toggle it.
		_pressed = null;
	}

	protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
	{
		base.OnMouseLeftButtonDown(e);
		_pressed = BlockAt(e.GetPosition(this));
	}

	protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
	{
		base.OnMouseLeftButtonUp(e);
		var block = BlockAt(e.GetPosition(this));
		// Toggles only when press and release land on the same block object, so dragging from one
		// block to another does nothing.
		if (block is not null && ReferenceEquals(block, _pressed)) block.Item.Toggle();
		_pressed = null;
	}

	/// <summary>
	/// Hits only the bar band, not the strip below it. Targets are tested, not the animated
	/// positions. A point within 2 DIPs of a block still hits it, which covers the gaps, and the
	/// nearest block wins.
	/// </summary>
	private Block? BlockAt(Point p)
	{
		if (p.Y < 0 || p.Y > BarHeight) return null;

		Block? hit = null;
		var best = 2.0;
		foreach (var block in _blocks)
		{
			// Leaving or zero-width blocks cannot be clicked.
			if (block.Leaving || block.ToW <= 0) continue;
			var d = p.X < block.ToX ? block.ToX - p.X
				: p.X > block.ToX + block.ToW ? p.X - block.ToX - block.ToW : 0;
			if (d > best) continue;
			best = d;
			hit = block;
			if (d == 0) break;
		}
		return hit;
	}

	// ---- Рисунок -------------------------------------------------------

	protected override void OnRender(DrawingContext dc)
	{
		var width = ActualWidth;
		if (width <= 0) return;
		var phase = (double)GetValue(PhaseProperty);
		var focus = (double)GetValue(FocusProperty);

		// Рисунок идёт по целым пикселям устройства.
		var dpi = VisualTreeHelper.GetDpi(this);
		var scale = dpi.DpiScaleX;
		// One device pixel or more, expressed in DIPs. At a scale of 1.5, Round gives 2 and hair
		// is 2 / 1.5 ≈ 1.33 DIP, which is exactly 2 device pixels.
		var hair = Math.Max(1, Math.Round(scale)) / scale;
		double Px(double v) => Math.Round(v * scale) / scale;

		var bar = BarHeight;
		var type = new Typeface(FontFamily, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
		var number = new Typeface(FontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
		FormattedText Words(string text, Typeface typeface, double size, Brush brush) =>
			new(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, size, brush, dpi.PixelsPerDip);

		// Холст должен занять всю полосу даже прозрачным: клик по
		// полосе иначе терялся бы.
		dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, width, bar));

		var outline = new Pen(Outline, hair);
		var outlineOn = new Pen(Text, hair);

		// Разрешёнными в пиксели берутся положение и размер, не толщина.
		double Edge(double v) => Math.Round(v * scale) / scale;

		foreach (var block in _blocks)
		{
			var left = Edge(block.X(phase));
			var right = Edge(block.X(phase) + block.W(phase));
			// Blocks narrower than one device pixel after rounding are skipped.
			if (right - left < 1 / scale) continue;
			var rect = new Rect(left, 0, right - left, bar);
			var pointing = block.Item == _pointed;
			var radius = Math.Min(2, rect.Width / 2);
			// Outer opacity for the whole block. It is popped at the end of the loop body.
			dc.PushOpacity(pointing ? 1 : 1 - (1 - Dimmed) * focus);

			if (block.IsFreed)
			{
				dc.DrawRoundedRectangle(Freed, null, rect, radius, radius);
				// A 2-DIP band along the bottom of a freed block, snapped at both edges.
				dc.DrawRectangle(FreedEdge, null, new Rect(rect.X, Edge(bar - 2), rect.Width,
					Edge(bar) - Edge(bar - 2)));
				var text = Words(block.Item.FreedText, type, 12, FreedText);
				// A label is drawn only if it fits with LabelPad on both sides. Otherwise the
				// block stays unlabeled.
				if (text.Width + LabelPad * 2 <= rect.Width)
					dc.DrawText(text, new Point(Edge(rect.X + LabelPad), Edge((bar - text.Height) / 2 - 1)));
			}
			else
			{
				// Fill runs from 0 (not selected, outline) to 1 (selected, solid). During the
				// motion the two are cross-faded by opacity.
				var fill = Math.Clamp(block.Fill(phase), 0, 1);
				if (fill < 1)
				{
					dc.PushOpacity(1 - fill);
					var half = hair / 2;
					// The stroke is inset by half its thickness so it stays inside the block.
					// Blocks too narrow for a stroked frame are filled with the outline brush
					// instead.
					if (rect.Width > 2 * hair)
						dc.DrawRoundedRectangle(null, pointing && focus > 0.5 ? outlineOn : outline,
							new Rect(rect.X + half, rect.Y + half, rect.Width - hair, rect.Height - hair),
							radius, radius);
					else dc.DrawRectangle(Outline, null, rect);
					dc.Pop();
				}
				if (fill > 0)
				{
					dc.PushOpacity(fill);
					dc.DrawRoundedRectangle(Solid, null, rect, radius, radius);
					dc.Pop();
				}

				var text = Words(block.Item.Name, type, 12,
					fill > 0.5 ? OnSolid : pointing && focus > 0.5 ? Text : Outline);
				if (text.Width + LabelPad * 2 <= rect.Width)
					dc.DrawText(text, new Point(Edge(rect.X + LabelPad),
						Edge((bar - text.Height) / 2)));
			}
			dc.Pop();
		}

		// Пока измерение ещё идёт, его край помечен.
		if (_filling || _edgeFrom < _edgeTo)
		{
			var edge = _edgeFrom + (_edgeTo - _edgeFrom) * phase;
			// The marker is shown only while some item reports IsMeasuring. It is kept at least 2
			// DIPs from the right edge so it stays inside the width.
			if (_filling && edge > 0 && Items.Any(i => i.IsMeasuring))
				dc.DrawRectangle(Live, null,
					new Rect(Px(Math.Min(edge, width - 2)), 0, 2, bar));
		}

		var ruleTop = bar + Lip;

		// The scale fades out as Focus rises, because the caption uses the same strip.
		if (!_filling && _total > 0 && focus < 1)
		{
			dc.PushOpacity(1 - focus);
			foreach (var (value, label) in Scale(_total))
			{
				// Tick position as a share of _total. The last possible tick is pulled in by one
				// hair so it stays visible.
				var x = Px(Math.Min(width * value / _total, width - hair));
				dc.DrawRectangle(Rule, null, new Rect(x, ruleTop + 1, hair, 5));
				var mark = Words(label, number, 11.5, Outline);
				if (x + 5 + mark.Width <= width)
					dc.DrawText(mark, new Point(x + 5, Px(ruleTop + 2)));
			}
			dc.Pop();
		}

		if (focus > 0 && _pointed is { } tip)
		{
			// Prefers the found-side block of the pointed item and falls back to its freed block.
			var block = _blocks.FirstOrDefault(b => b.Item == tip && !b.IsFreed && !b.Leaving)
				?? _blocks.FirstOrDefault(b => b.Item == tip && !b.Leaving);
			if (block is not null)
			{
				dc.PushOpacity(focus);
				var x = Px(Math.Clamp(block.X(phase) + block.W(phase) / 2, 0, width - hair));
				// Тонкая указка.
				dc.DrawRectangle(Text, null, new Rect(x, ruleTop - 1, hair, 9));
				var name = Words(tip.Name, type, 12, Text);
				// Three forms: a freed block shows its freed text, a found block with freed bytes
				// shows what is left plus what was freed (lowercased unless L.IsRussian), and
				// otherwise the size and its share.
				var caption = block.IsFreed ? tip.FreedText
					: tip.HasFreed ? L.F($"{tip.SizeNumber} {tip.SizeUnit} left, {(L.IsRussian ? tip.FreedText : tip.FreedText.ToLowerInvariant())}")
					: L.F($"{tip.SizeNumber} {tip.SizeUnit}, {tip.Share:0}% of what was found");
				var size = Words(caption, number, 12, Outline);
				var need = name.Width + 8 + size.Width;
				// The caption goes to the right of the pointer if it fits and otherwise to the
				// left, never past 0.
				var at = x + 7 + need <= width ? x + 7 : Math.Max(0, x - 7 - need);
				dc.DrawText(name, new Point(Px(at), Px(ruleTop + 2)));
				dc.DrawText(size, new Point(Px(at + name.Width + 8), Px(ruleTop + 2)));
				dc.Pop();
			}
		}
	}

	/// <summary>
	/// Picks the largest binary unit the total reaches, then a 1-2-5 step giving at most 6 ticks.
	/// Example: 3.5 GB gives value 3.5 and a start step of 0.1; steps 0.1, 0.2 and 0.5 give 35,
	/// 17.5 and 7 ticks, 1 gives 3.5, so the ticks are 0, 1, 2 and 3 GB.
	/// </summary>
	private static IEnumerable<(double Value, string Label)> Scale(long total)
	{
		var (unit, name) = total >= 1L << 30 ? (1073741824.0, L.T("GB"))
			: total >= 1L << 20 ? (1048576.0, L.T("MB"))
			: total >= 1L << 10 ? (1024.0, L.T("KB"))
			: (1.0, L.T("B"));

		var value = total / unit;
		// The floor at 1e-9 keeps Log10 finite if value is 0.
		var step = Math.Pow(10, Math.Floor(Math.Log10(Math.Max(value, 1e-9))) - 1);
		foreach (var k in (int[])[1, 2, 5, 10, 20, 50, 100])
			if (value / (step * k) <= 6) { step *= k; break; }

		// Decimals follow the step, so 0.05 prints as 0.05 and 0.5 as 0.5.
		var format = step < 0.1 ? "0.00" : step < 1 ? "0.0" : "0";
		yield return (0, "0");
		// The 0.999 factor drops a tick that would land on the very end, and the values are
		// returned in bytes.
		for (var v = step; v < value * 0.999; v += step)
			yield return (v * unit, v.ToString(format, CultureInfo.CurrentCulture) + " " + name);
	}

	// ---- Строки, указывающие на пункт ------------------------------------

	public static readonly DependencyProperty PointsAtProperty = DependencyProperty.RegisterAttached(
		"PointsAt", typeof(CleanupItemViewModel), typeof(CleanupBar),
		new PropertyMetadata(null, OnPointsAtChanged));
	/// <summary>
	/// Extra height below a row that is brought into view along with it, in DIPs. At 0 or less the
	/// row's own request proceeds unchanged.
	/// </summary>
	public static readonly DependencyProperty KeepClearProperty = DependencyProperty.RegisterAttached(
		"KeepClear", typeof(double), typeof(CleanupBar), new PropertyMetadata(0.0));

	public static CleanupItemViewModel? GetPointsAt(DependencyObject d) => (CleanupItemViewModel?)d.GetValue(PointsAtProperty);
	public static void SetPointsAt(DependencyObject d, CleanupItemViewModel? value) => d.SetValue(PointsAtProperty, value);
	public static double GetKeepClear(DependencyObject d) => (double)d.GetValue(KeepClearProperty);
	public static void SetKeepClear(DependencyObject d, double value) => d.SetValue(KeepClearProperty, value);

	private static bool _bringing;

	/// <summary>
	/// Handlers are removed before they are added, so setting PointsAt again never subscribes
	/// twice. A highlight this row held for its previous item is dropped.
	/// </summary>
	private static void OnPointsAtChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		if (d is not FrameworkElement row) return;
		row.MouseEnter -= OnRowPointer;
		row.MouseLeave -= OnRowPointer;
		row.IsKeyboardFocusWithinChanged -= OnRowFocus;
		row.RequestBringIntoView -= OnRowBringIntoView;
		row.Unloaded -= OnRowUnloaded;
		Hot.Leave(row);
		if (e.NewValue is null) return;
		row.MouseEnter += OnRowPointer;
		row.MouseLeave += OnRowPointer;
		row.IsKeyboardFocusWithinChanged += OnRowFocus;
		row.RequestBringIntoView += OnRowBringIntoView;
		row.Unloaded += OnRowUnloaded;
	}

	// Строка, выводимая в поле зрения, тянет за собой запас места под собой.
	private static void OnRowBringIntoView(object sender, RequestBringIntoViewEventArgs e)
	{
		var row = (FrameworkElement)sender;
		var clear = GetKeepClear(row);
		// _bringing stops the row's own BringIntoView call from re-entering this handler. Marking
		// the original request handled replaces it with the enlarged one.
		if (_bringing || clear <= 0) return;
		e.Handled = true;
		_bringing = true;
		try { row.BringIntoView(new Rect(0, 0, row.ActualWidth, row.ActualHeight + clear)); }
		finally { _bringing = false; }
	}

	private static void OnRowPointer(object sender, MouseEventArgs e)
	{
		var row = (FrameworkElement)sender;
		// The same handler serves enter and leave. IsMouseOver decides which one it is.
		if (row.IsMouseOver && GetPointsAt(row) is { } item)
		{
			Hot.Enter(row, item);
			return;
		}
		Hot.Leave(row);
	}

	// Фокус подсвечивает строку, только если пришёл с клавиатуры.
	private static void OnRowFocus(object sender, DependencyPropertyChangedEventArgs e)
	{
		var row = (FrameworkElement)sender;
		var byKeyboard = InputManager.Current.MostRecentInputDevice is KeyboardDevice;
		if (row.IsKeyboardFocusWithin && byKeyboard && GetPointsAt(row) is { } item)
		{
			Hot.Enter(row, item);
			return;
		}
		// Losing focus leaves the highlight in place while the mouse is still over the row, since
		// the hover owns it then.
		if (!row.IsMouseOver) Hot.Leave(row);
	}

	private static void OnRowUnloaded(object sender, RoutedEventArgs e) => Hot.Leave((FrameworkElement)sender);

	// Строки и полоса очистки следят за одним пунктом разом. Подсветка одна
	// на всех: вход нового источника гасит прежний, уход гасит только свой.
	private static class Hot
	{
		/// <summary>
		/// Shared by every bar and row in the process. _source is whoever claimed the highlight
		/// last, and only that source can clear it.
		/// </summary>
		private static object? _source;
		private static CleanupItemViewModel? _item;

		public static void Enter(object source, CleanupItemViewModel item)
		{
			// A second source pointing at the same item only takes over ownership. IsHot is not
			// toggled, so no flicker or relayout follows.
			if (ReferenceEquals(_item, item)) { _source = source; return; }
			if (_item is not null) _item.IsHot = false;
			_source = source;
			_item = item;
			item.IsHot = true;
		}

		public static void Leave(object source)
		{
			// A Leave from a source that no longer owns the highlight is ignored. For example,
			// when a row's hover is replaced by a bar's hover, the row's later MouseLeave keeps
			// the bar's highlight.
			if (!ReferenceEquals(_source, source)) return;
			if (_item is not null) _item.IsHot = false;
			_source = null;
			_item = null;
		}
	}
}
