/*
 * Provides small WPF building blocks for the app's pages: a dropdown that opens a popup list of
 * labelled long values, a star-width grid that rebuilds its header, divider and rows or an empty
 * message on each call, an abstract page base, and a bindable row model for file and folder lists.
 * Picker and Table take brushes and text blocks from Kit. Row raises change notices only when its
 * thumbnail is set, so a bound glyph can hide once an image arrives.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Strongbox.Core;

namespace Strongbox.Ui;

// Small custom controls.

/// <summary>Dropdown with a real popup panel.</summary>
public sealed class Picker:Border
{
    /// <summary>
    /// Clicking the box opens the popup anchored below it; because StaysOpen is false, the popup
    /// closes again on a click outside it.
    /// </summary>
    public Picker(double width=220)
    {
        Width=width;HorizontalAlignment=HorizontalAlignment.Left;
        Background=Kit.Panel;BorderBrush=Kit.Line;BorderThickness=new(1);
        CornerRadius=new(6);Padding=new(10,6,8,6);Cursor=Cursors.Hand;
        var chev=new TextBlock{Text="\uE70D",FontFamily=new("Segoe MDL2 Assets"),FontSize=10,Foreground=Kit.Dim,VerticalAlignment=VerticalAlignment.Center};
        var row=new DockPanel();DockPanel.SetDock(chev,Dock.Right);row.Children.Add(chev);row.Children.Add(_text);Child=row;
        _popup.PlacementTarget=this;
        _popup.Child=new Border{Background=Kit.Panel,BorderBrush=Kit.Line,BorderThickness=new(1),CornerRadius=new(6),
            Padding=new(4),MinWidth=width,Child=new ScrollViewer{MaxHeight=320,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Content=_list}};
        MouseLeftButtonUp+=(_,_)=>_popup.IsOpen=true;
    }
    public long Value{get;private set;}
    public event Action<long>? Picked;

    /// <summary>
    /// Replaces every option and rebuilds the list. A click on an item closes the popup, selects
    /// the item and only then raises Picked.
    /// </summary>
    public void SetOptions(IEnumerable<(string label,long value)> options,long? select=null)
    {
        _options=options.ToList();_list.Children.Clear();
        foreach(var (label,value) in _options){
            var item=new Border{Padding=new(10,6,10,6),CornerRadius=new(4),Background=Brushes.Transparent,Child=Kit.T(label,13)};
            item.MouseEnter+=(_,_)=>item.Background=Kit.Panel2;
            item.MouseLeave+=(_,_)=>item.Background=Brushes.Transparent;
            item.MouseLeftButtonUp+=(_,e)=>{e.Handled=true;_popup.IsOpen=false;Select(value);Picked?.Invoke(value);};
            _list.Children.Add(item);
        }
        var want=select??Value;
        // Keeps the requested or current value if an option has it, else falls back to the first
        // option, or 0 when there are none; with options 3 and 7 and Value 5, 3 is selected.
        Select(_options.Any(o=>o.value==want)?want:_options.FirstOrDefault().value);
    }
    /// <summary>
    /// An unmatched value yields a default tuple whose label is null, so the text goes blank while
    /// Value still holds that number.
    /// </summary>
    public void Select(long value){Value=value;_text.Text=_options.FirstOrDefault(o=>o.value==value).label??"";}

    readonly TextBlock _text=Kit.T("",13);
    readonly Popup _popup=new(){StaysOpen=false,AllowsTransparency=true,Placement=PlacementMode.Bottom,VerticalOffset=4};
    readonly StackPanel _list=new();
    List<(string label,long value)> _options=[];
}

/// <summary>Column proportions: star values share the free width.</summary>
public sealed class Table:Grid
{
    readonly (string head,double star,bool right)[] _cols;
    public Table(params (string head,double star,bool right)[] cols)
    {
        // With stars 2 and 1, the columns get two thirds and one third of the free width.
        _cols=cols;foreach(var c in cols)ColumnDefinitions.Add(new(){Width=new(c.star,GridUnitType.Star)});
        SetRows([],null,"Nothing to show yet.");
    }
    /// <summary>
    /// Grid row 0 is reserved for headers, so data row r lands in grid row r+1. The color callback
    /// gets (row, column); a null result falls back to Fg for column 0 and Dim elsewhere. Extra
    /// cells beyond the column count are ignored.
    /// </summary>
    public void SetRows(IReadOnlyList<string[]> rows,Func<int,int,Brush?>? color=null,string empty="Nothing to show yet.",Action<int>? click=null,bool wrap=false)
    {
        Children.Clear();RowDefinitions.Clear();
        RowDefinitions.Add(new(){Height=GridLength.Auto});
        if(_cols.Any(c=>c.head!=""))
        {
            for(var i=0;i<_cols.Length;i++)Add(Kit.T(_cols[i].head,11.5,Kit.Dim,true,false),0,i,0,8);
            var line=new Border{Height=1,Background=Kit.Line,VerticalAlignment=VerticalAlignment.Bottom};
            // The divider sits in row 0 across all columns, aligned to its bottom edge.
            SetColumnSpan(line,_cols.Length);Children.Add(line);
        }
        if(rows.Count==0){RowDefinitions.Add(new(){Height=GridLength.Auto});var e=Kit.T(empty,12.5,Kit.Faint,false,true);e.Margin=new(0,10,0,4);SetRow(e,1);SetColumnSpan(e,_cols.Length);Children.Add(e);return;}
        for(var r=0;r<rows.Count;r++)
        {
            RowDefinitions.Add(new(){Height=GridLength.Auto});
            if(click!=null){
                // Added before the cells so it lies beneath them; the negative margins widen the
                // hover highlight past the text.
                var hit=new Border{Background=Brushes.Transparent,CornerRadius=new(4),Margin=new(-6,3,-6,-4),Cursor=Cursors.Hand};
                // Copies r so each handler reports its own row index.
                var i=r;
                hit.MouseEnter+=(_,_)=>hit.Background=Kit.Panel2;
                hit.MouseLeave+=(_,_)=>hit.Background=Brushes.Transparent;
                hit.MouseLeftButtonUp+=(_,_)=>click(i);
                SetRow(hit,r+1);SetColumnSpan(hit,_cols.Length);Children.Add(hit);
            }
            for(var c=0;c<_cols.Length&&c<rows[r].Length;c++)
            {
                var size=12.5;var brush=color?.Invoke(r,c)??(c==0?Kit.Fg:Kit.Dim);
                // When rows are clickable, text ignores hit testing so mouse events reach the hit
                // border below.
                var t=Kit.T(rows[r][c],size,brush,false,wrap);t.IsHitTestVisible=click==null;Add(t,r+1,c,7,0);
            }
        }
    }
    void Add(TextBlock t,int row,int col,double top,double bottom)
    {
        // Columns after the first get an 8-unit left gap.
        t.Margin=new(col==0?0:8,top,0,bottom);t.HorizontalAlignment=_cols[col].right?HorizontalAlignment.Right:HorizontalAlignment.Left;
        SetRow(t,row);SetColumn(t,col);Children.Add(t);
    }
}

/// <summary>Base for the app's switchable pages.</summary>
public abstract class PageBase:UserControl
{
    public abstract string Title{get;}
    public virtual void Shown(){}
}

/// <summary>One file or folder for the browser lists.</summary>
public sealed class Row:INotifyPropertyChanged
{
    public Row(Node node,string sub){Node=node;Sub=sub;}
    public Node Node{get;}
    public string Name=>Node.Name;
    public string Sub{get;}
    public Visibility SubVisibility=>Sub.Length>0?Visibility.Visible:Visibility.Collapsed;
    public string SizeText=>Node.IsFolder?"":Fmt.Size(Node.Size);
    /// <summary>
    /// Deleted items show their deletion time instead of their modification time.
    /// </summary>
    public string WhenText=>Fmt.When(Node.Deleted??Node.Modified);
    public string Glyph=>Node.IsFolder?"\uE838":Kinds.IsImage(Node.Name)?"\uEB9F":Kinds.IsPdf(Node.Name)?"\uEA90":Kinds.IsText(Node.Name)?"\uE8A5":"\uE7C3";
    public Brush GlyphBrush=>Node.IsFolder?Kit.Accent:Kit.Dim;
    ImageSource? _thumb;
    /// <summary>
    /// Both notices are needed because GlyphVisibility is derived from the same field.
    /// </summary>
    public ImageSource? Thumb{get=>_thumb;set{_thumb=value;PropertyChanged?.Invoke(this,new(nameof(Thumb)));PropertyChanged?.Invoke(this,new(nameof(GlyphVisibility)));}}
    public Visibility GlyphVisibility=>_thumb==null?Visibility.Visible:Visibility.Collapsed;
    public event PropertyChangedEventHandler? PropertyChanged;
}
