/*
 * Opens a window that previews one vault file decrypted into memory: a picture, a PDF, or anything
 * else as text. Show builds a PreviewWindow, whose Loaded handler runs Load; Load picks a path by
 * the file name and does the decryption on a worker thread, mostly through Read, which decrypts at
 * most a per-kind byte limit. The window closes when the session raises Locking. On close it sets
 * _closed, unhooks that handler, drops the shown content and wipes the decoded text. Each path
 * checks _closed after its awaits so that a window closed mid-load puts nothing back on screen.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Storage.Streams;
using Strongbox.Core;

namespace Strongbox.Ui;

/// <summary>Shows a picture, a PDF or a text file from inside the vault, decrypted in memory only.</summary>
public static partial class Preview
{
    /// <summary>
    /// Byte limits per kind, in mebibytes: 200L &lt;&lt; 20 is 200 × 1,048,576 bytes. All three fit
    /// in an int, which Read relies on.
    /// </summary>
    const long MaxImage = 200L << 20;
    const long MaxPdf = 300L << 20;
    const long MaxText = 5L << 20;

    /// <summary>
    /// Decrypts the first min(size, max) bytes of the node into a pinned array that the garbage
    /// collector will not move, and the caller must zero it. For example, a 7 MiB text file with a
    /// 5 MiB limit gives take = 5,242,880, so only a prefix is returned and its tail is not
    /// verified.
    /// </summary>
    static byte[] Read(Session s, Node n, long max)
    {
        int take = (int)Math.Min(n.Size, max);
        byte[] buf = GC.AllocateArray<byte>(take, true);
        using ChunkReadStream read = s.Vault.OpenRead(n);
        read.ReadExactly(buf);
        // The tail is only checked when the whole file was read.
        if (take == n.Size)
        {
            read.VerifyTail();
        }
        return buf;
    }

    public static void Show(Window? owner, Session s, Node n)
    {
        PreviewWindow w = new(s, n);
        // WPF refuses an Owner that has never been shown, so a hidden owner is skipped and the
        // window opens unowned.
        if (owner?.IsVisible == true)
        {
            w.Owner = owner;
        }
        w.Show();
    }

    sealed class PreviewWindow : Window
    {
        readonly Session _s;
        string? _text; bool _closed;
        public PreviewWindow(Session s, Node n)
        {
            _s = s;
            Title = $"{n.Name}  ·  preview";
            Width = 1000; Height = 760; MinWidth = 480; MinHeight = 320;
            Background = Kit.Bg; FontFamily = new FontFamily("Segoe UI");
            UseLayoutRounding = true; WindowStartupLocation = WindowStartupLocation.CenterOwner;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            Bits.ThemedTitleBar(this);

            TextBlock nm = Kit.T(n.Name, 15, bold: true);
            nm.MaxWidth = 520;
            var head = Kit.Line2(Bits.Glyph("\uE890", 15, Kit.Accent),
                nm,
                Kit.T(Fmt.Size(n.Size), 12, Kit.Dim));
            DockPanel bar = Kit.Bar(head, _note, Kit.Btn("Close", Close));
            bar.Margin = new Thickness(18, 12, 18, 12);
            var foot = Kit.T("Shown from memory. Strongbox has written no decrypted copy of this file to the disk.", 11.5, Kit.Faint);
            foot.Margin = new Thickness(18, 8, 18, 10);
            DockPanel root = new();
            DockPanel.SetDock(bar, Dock.Top); DockPanel.SetDock(foot, Dock.Bottom);
            root.Children.Add(bar); root.Children.Add(foot); root.Children.Add(_host);
            Content = root;

            // Close matches the Locking event's handler shape, so locking the session closes every
            // open preview.
            s.Locking += Close;
            // Clearing the host child releases the displayed bitmap or text box, and the decoded
            // text is wiped once the window is gone.
            Closed += (_, _) => { _closed = true; s.Locking -= Close; _host.Child = null; if (_text != null) Secret.Wipe(_text); _text = null; };
            PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
            Loaded += async (_, _) => await Load(n);
        }
        /// <summary>
        /// Field initializers run before the constructor body, so these two controls already exist
        /// when the constructor places them in the layout.
        /// </summary>
        readonly Border _host = new() { Background = Kit.Bg };
        readonly TextBlock _note = Kit.T("", 12, Kit.Dim);

        void Message(string text)
        {
            TextBlock t = Kit.T(text, 13.5, Kit.Dim, false, true);
            t.HorizontalAlignment = HorizontalAlignment.Center;
            t.VerticalAlignment = VerticalAlignment.Center;
            t.MaxWidth = 520;
            t.TextAlignment = TextAlignment.Center;
            _host.Child = t;
        }

        async Task Load(Node n)
        {
            Message("Decrypting…");
            try
            {
                if (Kinds.IsImage(n.Name))
                {
                    // Decrypting and decoding a picture can take a while, so it runs off the UI thread.
                    var src = await Task.Run(() => DecodeImage(_s, n, 0));
                    // The window may have closed during the await; the result is then dropped
                    // instead of shown.
                    if (_closed) return;
                    // A null result covers two cases, and the file size decides which message is
                    // shown.
                    if (src == null) { Message(n.Size > MaxImage ? "This picture is too large to preview." : "Windows could not read this as a picture."); return; }
                    _note.Text = $"{src.PixelWidth} × {src.PixelHeight}";
                    _host.Child = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = new Image
                        { Source = src, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly,
                          Margin = new Thickness(12), MaxWidth = Math.Max(200, ActualWidth - 60), MaxHeight = Math.Max(200, ActualHeight - 150) } };
                }
                else if (Kinds.IsPdf(n.Name))
                    await LoadPdf(n);
                else
                {
                    _text = await Task.Run(() =>
                    {
                        byte[] b = Read(_s, n, MaxText);
                        try
                        {
                            // The byte order mark chooses the encoding: FF FE gives UTF-16 little
                            // endian, FE FF gives big endian, and anything else is read as UTF-8.
                            Encoding enc = b is [0xFF, 0xFE, ..] ? Encoding.Unicode
                                : b is [0xFE, 0xFF, ..] ? Encoding.BigEndianUnicode : Encoding.UTF8;
                            return enc.GetString(b).TrimStart('\uFEFF');
                        }
                        finally { CryptographicOperations.ZeroMemory(b); }
                    });
                    if (_closed) return;
                    // Read stopped at MaxText, so the note says only a prefix is on screen.
                    if (n.Size > MaxText) _note.Text = $"Showing the first {Fmt.Size(MaxText)}";
                    _host.Child = new TextBox { Text = _text, IsReadOnly = true, FontFamily = new FontFamily("Consolas"),
                        FontSize = 13, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true,
                        Margin = new Thickness(18, 0, 18, 0), VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        VerticalContentAlignment = VerticalAlignment.Top, IsUndoEnabled = false };
                }
            }
            catch (VaultDamagedException) { Message("This file failed its integrity check: it is damaged or was tampered with. Nothing from it is shown."); }
            catch (VaultException e) { if (!_closed) Message(e.Message); }
            catch (Exception e) when (e is IOException or OutOfMemoryException) { Message("The file could not be read for preview."); }
        }

        /// <summary>Windows renders the PDF page by page into bitmaps; the decrypted bytes are
        /// wiped once rendering is done or fails.</summary>
        async Task LoadPdf(Node n)
        {
            // Unlike pictures, an oversized PDF is refused before anything is decrypted.
            if (n.Size > MaxPdf) { Message("This PDF is too large to preview."); return; }
            byte[] raw = await Task.Run(() => Read(_s, n, MaxPdf));
            try
            {
                using InMemoryRandomAccessStream ms = new();
                // Copies the plaintext into a Windows runtime stream that the PDF loader can read.
                using (DataWriter writer = new(ms.GetOutputStreamAt(0)))
                {
                    writer.WriteBytes(raw);
                    await writer.StoreAsync();
                    await writer.FlushAsync();
                    // Detaching keeps disposal of the writer from closing the memory stream that
                    // is loaded next.
                    writer.DetachStream();
                }
                Windows.Data.Pdf.PdfDocument doc;
                try { doc = await Windows.Data.Pdf.PdfDocument.LoadFromStreamAsync(ms); }
                catch (Exception) { Message("Windows could not open this PDF (it may have a password of its own, or be damaged)."); return; }

                var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
                _host.Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel };
                // At most 300 pages are rendered; PageCount still reports the full total in the
                // note.
                uint shown = Math.Min(doc.PageCount, 300);
                // The loop checks _closed on each pass, so closing the window stops rendering
                // after the current page.
                for (uint i = 0; i < shown && !_closed; i++)
                {
                    using var page = doc.GetPage(i);
                    using InMemoryRandomAccessStream img = new();
                    // Each page is rendered 1400 pixels wide into its own memory stream.
                    await page.RenderToStreamAsync(img, new Windows.Data.Pdf.PdfPageRenderOptions { DestinationWidth = 1400 });
                    BitmapImage bmp = new();
                    // With OnLoad, EndInit reads the whole stream, so the bitmap stays usable
                    // after the stream is disposed at the end of the pass. Freeze makes the bitmap
                    // immutable.
                    bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = img.AsStreamForRead(); bmp.EndInit(); bmp.Freeze();
                    panel.Children.Add(new Border { Background = Brushes.White, Margin = new Thickness(18, 0, 18, 12),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Child = new Image { Source = bmp, Width = Math.Min(900, Math.Max(400, ActualWidth - 80)), Stretch = Stretch.Uniform } });
                    _note.Text = $"Page {i + 1} of {doc.PageCount}"
                               + (doc.PageCount > shown ? $" (first {shown} shown)" : "");
                }
                // When every page is done, the per-page progress note gives way to the total page
                // count.
                if (!_closed) _note.Text = Fmt.Count((int)doc.PageCount, "page")
                               + (doc.PageCount > shown ? $" (first {shown} shown)" : "");
            }
            finally { CryptographicOperations.ZeroMemory(raw); }
        }
    }
}
