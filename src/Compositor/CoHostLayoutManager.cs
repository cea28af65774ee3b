/*
 * Places the anchor source and the remote guest sources on the compositor canvas for the current
 * co-host mode. It writes position, size, visibility and tile flags straight onto each SourceItem.
 * ApplyLayout chooses guest-full, a fixed grid or picture-in-picture, then tells the compositor
 * whether to draw the meeting backdrop and which grid cells stayed empty. Sources that do not fit
 * are hidden and released from layout management. An anchor hidden by guest-full is remembered so
 * it can be shown again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using FenlaRex.Models;

namespace FenlaRex.Compositor;

/// <summary>
/// 连麦画面合成：单画中画 / 分屏 / N 宫格均匀填充。
/// 布局由 <see cref="ApplyLayout"/> 统一写入 SourceItem，画布由 <see cref="VideoCompositor"/> 绘制。
/// </summary>
public class CoHostLayoutManager
{
    public const int PipMargin = 20;
    public const int CellGap = 6;

    /// <summary>画中画开启时最多显示的嘉宾数</summary>
    public const int PipMaxCount = 1;

    private readonly VideoCompositor _compositor;
    private SourceItem? _hiddenAnchor;    // 全屏嘉宾时因不可见而被藏起的讲述者

    public CoHostLayoutManager(VideoCompositor compositor)
    {
        _compositor = compositor;
    }

    public CoHostLayoutMode Mode { get; set; }

    /// <summary>
    /// 按当前布局模式排布讲述者 + 嘉宾。
    /// </summary>
    public void ApplyLayout(SourceItem anchorSource, IReadOnlyList<RemoteVideoSource> remoteSources, string hostLabel)
    {
        var cw = _compositor.CanvasWidth;
        var ch = _compositor.CanvasHeight;
        // A null list counts as empty and null entries are dropped, so the index-based checks
        // below count only real guests.
        var remotes = (remoteSources ?? Array.Empty<RemoteVideoSource>())
            .Where(r => r != null).ToList();

        // ApplyGrid fills this with the unused cells, so the grid call has to run before
        // SetMeetingBackdrop receives the list.
        var empty = new List<Rect>();

        switch (Mode)
        {
            case CoHostLayoutMode.GuestFull:
                ApplyGuestFull(anchorSource, remotes, cw, ch);
                _compositor.SetMeetingBackdrop(true, Array.Empty<Rect>());
                break;

            case CoHostLayoutMode.Split2:
                ApplyGrid(anchorSource, remotes, hostLabel, cw, ch, 2, 1, empty);
                _compositor.SetMeetingBackdrop(true, empty);
                break;

            case CoHostLayoutMode.Grid4:
                ApplyGrid(anchorSource, remotes, hostLabel, cw, ch, 2, 2, empty);
                _compositor.SetMeetingBackdrop(true, empty);
                break;

            case CoHostLayoutMode.Grid9:
                ApplyGrid(anchorSource, remotes, hostLabel, cw, ch, 3, 3, empty);
                _compositor.SetMeetingBackdrop(true, empty);
                break;

            case CoHostLayoutMode.Grid16:
                ApplyGrid(anchorSource, remotes, hostLabel, cw, ch, 4, 4, empty);
                _compositor.SetMeetingBackdrop(true, empty);
                break;

            // Every mode not listed above, including the four PiP corners, gets picture-in-picture
            // with no backdrop.
            default:
                ApplyPip(anchorSource, remotes, hostLabel, cw, ch, Mode);
                _compositor.SetMeetingBackdrop(false, Array.Empty<Rect>());
                break;
        }
    }

    /// <summary>清除会议宫格样式与布局托管，并还原被隐藏的讲述者</summary>
    public void ClearMeetingStyle(SourceItem? source)
    {
        if (source is null)
        {
            return;
        }

        UnhideHiddenAnchor();

        source.MeetingTile = false;
        source.LayoutManaged = false;
        source.OverlayLabel = "";
        source.MeetingChrome = null;
    }

    private void UnhideHiddenAnchor()
    {
        if (_hiddenAnchor is null)
        {
            return;
        }

        _hiddenAnchor.IsVisible = true;
        _hiddenAnchor = null;
    }

    /// <summary>全屏嘉宾：只显示一路嘉宾铺满画布，讲述者隐藏</summary>
    private void ApplyGuestFull(SourceItem? anchor, List<RemoteVideoSource> remotes, int cw, int ch)
    {
        // 讲述者换了：先还原之前被藏起的讲述者
        if (_hiddenAnchor is not null && _hiddenAnchor != anchor)
        {
            UnhideHiddenAnchor();
        }

        // 全屏只显示一路嘉宾 —— 讲述者隐藏
        if (anchor is not null)
        {
            anchor.IsVisible = false;
            anchor.MeetingTile = false;
            anchor.LayoutManaged = false;
            _hiddenAnchor = anchor;
        }

        for (var i = 0; i < remotes.Count; i++)
        {
            var r = remotes[i];
            // Guests after the first are hidden and released from layout; with no guests, nothing
            // is placed on the canvas.
            if (i >= 1)
            {
                r.IsVisible = false;
                r.MeetingTile = false;
                r.LayoutManaged = false;
                continue;
            }

            Place(r, new Rect(0, 0, cw, ch), r.Name, meeting: true);
        }
    }

    private void ApplyPip(SourceItem? anchor, List<RemoteVideoSource> remotes, string hostLabel, int cw, int ch, CoHostLayoutMode corner)
    {
        if (anchor is not null)
        {
            // ClearMeetingStyle also shows again an anchor that guest-full mode had hidden, before
            // the anchor is stretched over the whole canvas.
            ClearMeetingStyle(anchor);
            anchor.X = 0;
            anchor.Y = 0;
            anchor.SetSize(cw, ch);
            anchor.IsVisible = true;
            anchor.LayoutManaged = true;
        }

        // On a 1920x1080 canvas the window is 384x216 (at least 280 wide, then 16:9). Bottom-right
        // puts it at (1516, 844), 20 px from both edges.
        var pipW = Math.Max(280, cw / 5);
        var pipH = pipW * 9 / 16;
        var onRight = corner is CoHostLayoutMode.PipTopRight or CoHostLayoutMode.PipBottomRight;
        var onTop = corner is CoHostLayoutMode.PipTopRight or CoHostLayoutMode.PipTopLeft;

        for (var i = 0; i < remotes.Count; i++)
        {
            var r = remotes[i];
            if (i >= PipMaxCount)
            {
                r.IsVisible = false;
                r.MeetingTile = false;
                r.LayoutManaged = false;
                continue;
            }

            var x = onRight ? cw - pipW - PipMargin : PipMargin;
            var y = onTop ? PipMargin : ch - PipMargin - pipH;

            Place(r, new Rect(x, y, pipW, pipH), r.Name, meeting: true);
        }
    }

    private void ApplyGrid(
        SourceItem? anchor,
        List<RemoteVideoSource> remotes,
        string hostLabel,
        int cw,
        int ch,
        int cols,
        int rows,
        List<Rect> empty)
    {
        var maxCells = cols * rows;
        var index = 0;

        // The anchor always takes cell 0 at the top left and guests follow in row-major order. In
        // Split2 (2x1) that gives the anchor on the left and one guest on the right, with any
        // further guests hidden.
        if (anchor is not null && index < maxCells)
        {
            Place(anchor, CellRect(index, cols, rows, cw, ch), hostLabel, meeting: true);
            index++;
        }

        foreach (var r in remotes)
        {
            if (index >= maxCells)
            {
                r.IsVisible = false;
                r.MeetingTile = false;
                r.LayoutManaged = false;
                continue;
            }

            Place(r, CellRect(index, cols, rows, cw, ch), r.Name, meeting: true);
            index++;
        }

        for (var i = index; i < maxCells; i++)
        {
            empty.Add(CellRect(i, cols, rows, cw, ch));
        }
    }

    private static Rect CellRect(int index, int cols, int rows, int cw, int ch)
    {
        var col = index % cols;
        var row = index / cols;
        // Gaps are subtracted before dividing: a 1920x1080 canvas in 2x2 gives 957x537 cells, and
        // index 3 (col 1, row 1) starts at (963, 543). Values stay fractional because Rect holds
        // doubles.
        var cellW = (cw - CellGap * (cols - 1)) / (double)cols;
        var cellH = (ch - CellGap * (rows - 1)) / (double)rows;
        var x = col * (cellW + CellGap);
        var y = row * (cellH + CellGap);
        return new Rect(x, y, cellW, cellH);
    }

    private static void Place(SourceItem source, Rect cell, string label, bool meeting)
    {
        source.X = cell.X;
        source.Y = cell.Y;
        source.SetSize(cell.Width, cell.Height);
        source.IsVisible = true;
        source.MeetingTile = meeting;
        source.LayoutManaged = true;
        // A blank label falls back to the source's own name, and RefreshChrome is called only
        // after every field is set.
        source.OverlayLabel = string.IsNullOrWhiteSpace(label) ? source.Name : label;
        MeetingTileRenderer.RefreshChrome(source);
    }
}
