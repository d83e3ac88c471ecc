/*
 * Charts worked time over a date range as one bar per project, contract, person or weekday, and
 * saves the bars as a CSV or PNG file. The preset, both date pickers and the grouping each call
 * LoadAsync. The applying flag stops a preset from being switched to "Chosen days" by the date
 * changes it makes itself. LoadAsync numbers every request in _version, and only the newest stores
 * its bars, both in _bars for the CSV and in the chart. BarChart sizes every bar against the
 * longest one, and it can paint either on screen, scrolled, or whole into a bitmap.
 */
namespace Work.App;

using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using Work.Billing;
using Work.Model;
using Work.Storage;
using Work.Time;

/// <summary>How much time was worked, by project, contract or person.</summary>
internal sealed class TimeReportWindow : AppForm {
	private readonly IWorkStore _store;
	private readonly DateTimePicker _from = new() { Format = DateTimePickerFormat.Short, Width = 110 };
	private readonly DateTimePicker _to = new() { Format = DateTimePickerFormat.Short, Width = 110 };
	private readonly ComboBox _preset = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 };
	private readonly ComboBox _group = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
	private readonly BarChart _chart = new() { Dock = DockStyle.Fill };
	private IReadOnlyList<TimeReport.Bar> _bars = [];
	/// <summary>
	/// Raised by each LoadAsync call; an answer whose number is no longer current is thrown away.
	/// </summary>
	private int _version;
	/// <summary>
	/// True while the code itself sets the preset or the dates, so the change handlers do not treat
	/// it as a choice made by the user.
	/// </summary>
	private bool applying;

	public TimeReportWindow(IWorkStore store) {
		_store = store;
		Ui.BeginInit(this,"Time spent",980,660,false);
		MinimizeBox = false;
		ShowInTaskbar = false;
		// One range, one grouping, all visible at once: there is nothing to open before reading the answer.
		var pick=new FlowLayoutPanel{Dock=DockStyle.Top,Height=44,Padding=new Padding(10,10,10,0),WrapContents=false};
		pick.Controls.AddRange([_preset,new Label{Text="From",AutoSize=true,Margin=new Padding(14,4,6,0)},_from,
			new Label{Text="to",AutoSize=true,Margin=new Padding(8,4,6,0)},_to,
			new Label{Text="By",AutoSize=true,Margin=new Padding(18,4,6,0)},_group]);
		_preset.Items.AddRange(["This month","Last month","This year","Last year","Last 12 months","Chosen days"]);
		_group.Items.AddRange(["Project","Contract","Person","Day of the week"]);
		var bar=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=46,Padding=new Padding(8),FlowDirection=FlowDirection.RightToLeft};
		var close=new Button{Text="Close",Width=90,Height=28,DialogResult=DialogResult.Cancel};
		var csv=new Button{Text="Save CSV...",Width=100,Height=28};
		var picture=new Button{Text="Save picture...",Width=110,Height=28};
		bar.Controls.AddRange([close,csv,picture]);
		Controls.Add(_chart); Controls.Add(pick); Controls.Add(bar);
		CancelButton=close;
		// A date moved by hand makes the range "Chosen days" (index 5), which presetChanged maps
		// to no range, so the dates stay as they are.
		async void fromMoved(object? sender,EventArgs e) { if(!applying){applying=true;_preset.SelectedIndex=5;applying=false;await LoadAsync();} }
		async void toMoved(object? sender,EventArgs e) { if(!applying){applying=true;_preset.SelectedIndex=5;applying=false;await LoadAsync();} }
		async void presetChanged(object? sender,EventArgs e)
		{
			// The month presets count from the first of this month: this month ends the day before
			// next month's first, and last month ends the day before this month's first. "Last 12
			// months" starts the day after the same date a year ago and ends today.
			var today=Clock.Today; var first=new DateOnly(today.Year,today.Month,1);
			(DateOnly From,DateOnly To)? range=_preset.SelectedIndex switch{
				0=>(first,first.AddMonths(1).AddDays(-1)),
				1=>(first.AddMonths(-1),first.AddDays(-1)),
				2=>(new DateOnly(today.Year,1,1),new DateOnly(today.Year,12,31)),
				3=>(new DateOnly(today.Year-1,1,1),new DateOnly(today.Year-1,12,31)),
				4=>(today.AddMonths(-12).AddDays(1),today),
				_=>null};
			// With applying set, the two date changes skip fromMoved and toMoved, so the preset
			// keeps its index and only this one load runs.
			if(range is { } chosen) { applying=true;_from.Value=chosen.From.ToDateTime(TimeOnly.MinValue);_to.Value=chosen.To.ToDateTime(TimeOnly.MinValue);applying=false; await LoadAsync(); }
		}
		_preset.SelectedIndexChanged += presetChanged;
		_from.ValueChanged += fromMoved;
		_to.ValueChanged += toMoved;
		_group.SelectedIndexChanged += async(_,_) => await LoadAsync();
		csv.Click += (_,_) => SaveCsv();
		picture.Click += (_,_) => SavePicture();
		Ui.EndInit(this);
		// The grouping is set first because LoadAsync returns at once while no grouping is
		// selected.
		_group.SelectedIndex=0;
		_preset.SelectedIndex=0;
	}

	/// <summary>Pre-selects a range that is already known, such as the month being explained on the timesheet.</summary>
	public (DateOnly From, DateOnly To)? StartRange { init {
		// Choosing "Chosen days" first matters because presetChanged gives no range for it and so
		// does not overwrite the dates that follow.
		if(value is { } range) { _preset.SelectedIndex=5; _from.Value=range.From.ToDateTime(TimeOnly.MinValue); _to.Value=range.To.ToDateTime(TimeOnly.MinValue); }
	}}

	private DateOnly From => DateOnly.FromDateTime(_from.Value);
	private DateOnly To => DateOnly.FromDateTime(_to.Value);
	/// <summary>
	/// Maps the grouping list's order to the keys that TimeReport.Of is given; any other index
	/// falls back to "project".
	/// </summary>
	private string GroupBy => _group.SelectedIndex switch{1=>"contract",2=>"user",3=>"weekday",_=>"project"};

	private async Task LoadAsync() {
		if(!IsHandleCreated || _group.SelectedIndex<0) return;
		// Only the newest request may show its answer.
		var version=++_version;
		// Until this period's bars come, the CSV holds none, rather than an earlier period's.
		_bars=[];
		// A reversed range loads nothing and shows the message in the chart, leaving _bars empty.
		if(To<From) { _chart.Show([],"The period ends before it begins."); return; }
		IReadOnlyList<TimeReport.Bar> bars=[];
		if(!await Dialogs.Try(this,async () => {
			// With any store other than ApiStore, or with "entries.read.all", entries and items
			// are read for all users through a null user filter; otherwise only the current user's
			// are read.
			var everybody=_store is not ApiStore||_store.Can("entries.read.all");
			var entries=await _store.EntriesAsync(From,To,null,everybody?null:_store.CurrentUser.Id,false);
			var items=await _store.ItemsAsync(From,To,null,everybody?null:_store.CurrentUser.Id,false);
			var projects=await _store.ProjectsAsync();
			var contracts=await _store.ContractsAsync();
			// Without "users.manage", only the current user is in the name lookup that
			// TimeReport.Of receives.
			var users=_store.Can("users.manage")?await _store.UsersAsync():new[]{_store.CurrentUser};
			var settings=await _store.SettingsAsync();
			bars=TimeReport.Of(entries,projects,contracts,users.ToDictionary(u => u.Id,u => u.Name),GroupBy,settings.DefaultCurrency,items);
		}) || version!=_version) return;
		_bars=bars;
		_chart.Show(bars,$"{From.ToString("d",CultureInfo.CurrentCulture)} - {To.ToString("d",CultureInfo.CurrentCulture)}");
	}

	protected override async void OnShown(EventArgs e) { base.OnShown(e); await LoadAsync(); }

	private void SaveCsv() {
		using var dialog=new SaveFileDialog{FileName=$"Time spent {From:yyyy-MM-dd} to {To:yyyy-MM-dd}.csv",Filter="CSV (*.csv)|*.csv",DefaultExt="csv"};
		if(dialog.ShowDialog(this)!=DialogResult.OK) return;
		// UTF8Encoding(true) writes a byte order mark at the start of the file.
		try { File.WriteAllText(dialog.FileName,TimeReport.Csv(_bars,From,To),new System.Text.UTF8Encoding(true)); }
		catch(Exception ex) when(ex is IOException or UnauthorizedAccessException) { Dialogs.Error(this,$"The file could not be written: {ex.Message}"); }
	}

	// The screen is scrolled for comparing bars, but the picture must show them all.
	private void SavePicture() {
		using var dialog=new SaveFileDialog{FileName=$"Time spent {From:yyyy-MM-dd} to {To:yyyy-MM-dd}.png",Filter="PNG picture (*.png)|*.png",DefaultExt="png"};
		if(dialog.ShowDialog(this)!=DialogResult.OK) return;
		try {
			// The height is at least NeededHeight, so every row fits even when the control on
			// screen is shorter; the width stays the control's own.
			using var picture=new Bitmap(_chart.Width,Math.Max(_chart.Height,_chart.NeededHeight));
			_chart.DrawInto(picture);
			picture.Save(dialog.FileName,ImageFormat.Png);
		} catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or System.Runtime.InteropServices.ExternalException) { Dialogs.Error(this,$"The picture could not be written: {ex.Message}"); }
	}
}

/// <summary>One bar for each group, as long as its time: proportion, which no table gives as plainly.</summary>
internal sealed class BarChart : ScrollableControl {
	private IReadOnlyList<TimeReport.Bar> _bars=[];
	private string _caption="";
	public BarChart() { SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.OptimizedDoubleBuffer|ControlStyles.AllPaintingInWmPaint,true); AutoScroll=true; BackColor=Ui.Window; }
	private int RowHeight => Ui.Px(30); private int Head => Ui.Px(48);
	/// <summary>
	/// Counts room for at least one row, so an empty chart still has space for its message; with
	/// five bars this is Head plus five rows plus 40 scaled pixels.
	/// </summary>
	public int NeededHeight => Head+Math.Max(1,_bars.Count)*RowHeight+Ui.Px(40);
	/// <summary>
	/// Setting AutoScrollMinSize to the needed height is what gives the control a vertical scroll
	/// range.
	/// </summary>
	public void Show(IReadOnlyList<TimeReport.Bar> bars,string caption) { _bars=bars; _caption=caption; AutoScrollMinSize=new Size(0,NeededHeight); Invalidate(); }
	/// <summary>
	/// AutoScrollPosition.Y is zero or negative, so the shift moves the drawing up by the scrolled
	/// amount; the text calls pass PreserveGraphicsTranslateTransform so that text follows the same
	/// shift.
	/// </summary>
	protected override void OnPaint(PaintEventArgs e) { e.Graphics.TranslateTransform(0,AutoScrollPosition.Y); Draw(e.Graphics,ClientSize.Width); }

	/// <summary>Paints the whole chart into a picture of its own, for saving instead of showing.</summary>
	public void DrawInto(Bitmap picture) { using var g=Graphics.FromImage(picture); Draw(g,picture.Width); }

	private void Draw(Graphics g,int width) {
		g.Clear(Ui.Window);
		g.SmoothingMode=SmoothingMode.AntiAlias;
		using var heading=new Font("Segoe UI",11f,FontStyle.Bold);
		using var font=new Font("Segoe UI",9f);
		var minutes=_bars.Sum(b => b.Minutes);
		// Money is drawn only once, and only when it is one kind: adding amounts in different moneys is exactly the wrong sum.
		var amountText=_bars.Select(b => b.Currency).Distinct().Count()==1&&_bars.Count>0?$"   {Money.Format(_bars.Sum(b => b.AmountCents),_bars[0].Currency)}":"";
		TextRenderer.DrawText(g,$"{_caption}:  {TimeSplit.Duration(minutes)} h{amountText}",heading,new Point(Ui.Px(16),Ui.Px(12)),Ui.Text,TextFormatFlags.PreserveGraphicsTranslateTransform);
		if(_bars.Count==0) { TextRenderer.DrawText(g,"No time was logged in this period.",font,new Point(Ui.Px(16),Head),Ui.Muted,TextFormatFlags.PreserveGraphicsTranslateTransform); return; }
		// The label column is as wide as the widest name plus 12, but no narrower than 120 and no
		// wider than 300 scaled pixels; longer names end in an ellipsis.
		var labelWidth=Math.Min(Ui.Px(300),Math.Max(Ui.Px(120),_bars.Max(b => TextRenderer.MeasureText(g,b.Name,font).Width)+Ui.Px(12)));
		var barBase=Ui.Px(16)+labelWidth; var moneyWidth=Ui.Px(110); var moneyLeft=width-Ui.Px(16)-moneyWidth; var extraWidth=Ui.Px(110);
		// The bars get what is left after the labels, the figures beside the bars and the money
		// column, but at least 60 scaled pixels.
		var barSpace=Math.Max(Ui.Px(60),moneyLeft-barBase-extraWidth);
		// At least 1 minute, so the divisions below never divide by zero when every bar is empty.
		var longest=Math.Max(1L,_bars.Max(b => b.Minutes));
		// Gridlines at a round number of hours, no more than six of them, so they read the same on a wide screen and a narrow one.
		var hours=longest/60.0;
		// Takes the first step that gives six or fewer lines. For example, a longest bar of 1230
		// minutes is 20.5 h: steps 1 and 2 give too many, 5 gives 4.1, so lines are drawn at 5,
		// 10, 15 and 20 h. Above 6000 hours the fallback is hours divided by 6, rounded up.
		var step=new[]{1,2,5,10,20,25,50,100,200,250,500,1000}.FirstOrDefault(s => hours/s<=6,(int)Math.Ceiling(hours/6));
		using(var grid=new Pen(Ui.Border))
			for(var hour=step;hour*60<=longest;hour+=step) {
				var x=barBase+(float)(barSpace*hour*60.0/longest);
				g.DrawLine(grid,x,Head-Ui.Px(6),x,Head+_bars.Count*RowHeight);
				TextRenderer.DrawText(g,$"{hour} h",font,new Rectangle((int)x-Ui.Px(20),Head-Ui.Px(22),Ui.Px(40),Ui.Px(16)),Ui.Muted,TextFormatFlags.PreserveGraphicsTranslateTransform|TextFormatFlags.HorizontalCenter);
			}
		var y=Head;
		foreach(var bar in _bars) {
			TextRenderer.DrawText(g,bar.Name,font,new Rectangle(Ui.Px(16),y,labelWidth-Ui.Px(10),RowHeight),Ui.Text,TextFormatFlags.PreserveGraphicsTranslateTransform|TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter|TextFormatFlags.Right);
			// Proportional to the longest bar, which fills the whole barSpace.
			var barLength=(float)(barSpace*bar.Minutes/(double)longest);
			// At least 2 pixels wide, so a group with almost no time still shows a visible mark.
			using(var brush=new SolidBrush(Ui.Hex(bar.Color))) g.FillRectangle(brush,barBase,y+Ui.Px(6),Math.Max(2,barLength),RowHeight-Ui.Px(12));
			// The share is of all bars together, and it is 0 when no minutes at all were logged.
			var share=minutes==0?0:bar.Minutes*100.0/minutes;
			var detail=$"{TimeSplit.Duration(bar.Minutes)} h  ({share:0}%)";
			var at=new Point(barBase+(int)barLength+Ui.Px(6),y+Ui.Px(7));
			// Painted over a rectangle of the window's own colour first, because these figures sit on top of the grid lines.
			using(var backing=new SolidBrush(Ui.Window)) g.FillRectangle(backing,new Rectangle(at,TextRenderer.MeasureText(g,detail,font,Size.Empty,TextFormatFlags.PreserveGraphicsTranslateTransform)));
			TextRenderer.DrawText(g,detail,font,at,Ui.Muted,TextFormatFlags.PreserveGraphicsTranslateTransform);
			// A bar with an empty currency gets no amount in the money column.
			if(bar.Currency.Length>0) TextRenderer.DrawText(g,Money.Format(bar.AmountCents,bar.Currency),font,new Rectangle(moneyLeft,y,moneyWidth,RowHeight),Ui.Text,TextFormatFlags.PreserveGraphicsTranslateTransform|TextFormatFlags.Right|TextFormatFlags.VerticalCenter);
			y+=RowHeight;
		}
	}

	// Repaint on scroll, where ScrollableControl moves the drawn position but never asks us to repaint ourselves.
	protected override void OnScroll(ScrollEventArgs se) { base.OnScroll(se); Invalidate(); }
	/// <summary>
	/// Wheel scrolling moves the view as well, so it repaints in the same way as OnScroll.
	/// </summary>
	protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); Invalidate(); }
}
