/*
 * Stacks up to eight CounterPanel rows top to bottom and turns their notifier events into commands
 * raised on host. AddItem and RemoveItem keep items, itemCount and the Controls collection in
 * step, then place each row by summing the heights of the rows above it. The items list is created
 * only in the Load handler, so row methods need the control to have loaded first. OnClick finds
 * the row that sent a request by scanning per-row flags, and clears those flags as it forwards.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Collections.Generic;

public sealed class ItemListPanel : System.Windows.Forms.UserControl
{
    /// <summary>
    /// AddItem checks this row limit, and it is also the initial capacity of items.
    /// </summary>
    private int maxRows = 8;
    public int itemCount = 0;
    private System.ComponentModel.IContainer components;
    public List<CounterPanel> items;

    /// <summary>
    /// OnClick sets this to the removed row's index before raising RemoveItem; it stays -1 until
    /// then.
    /// </summary>
    public int selectedIndex = -1;
    private int width = 1;
    private int maskChar = -1;
    public EventDispatcher host;
    public PlaybackState playback;

    public ItemListPanel(Point location, Size size)
    {
        InitializeComponent();

        width = size.Width;
        this.Width = size.Width;
        // Height is fixed at 1400 whatever size.Height is; only the width comes from size.
        this.Height = 1400;
        this.Location = location;
        host = new EventDispatcher();
    }

    private void ListPanel_Load(object sender, EventArgs e)
    {
        items = new List<CounterPanel>(maxRows);
    }

    public bool AddItem(string rowText, Color rowFore, bool visible)
    {
        // Returns false instead of growing once maxRows rows exist.
        if (itemCount >= maxRows)
        {
            return false;
        }
        CounterPanel listRow = new CounterPanel(rowText, width, rowFore, visible);
        // Every row's events go to OnClick, which finds the sender by its request flags.
        listRow.Notifier.EventSink += new SessionHandler(this.OnClick);
        listRow.Playback = playback;
        this.SuspendLayout();
        // items still holds itemCount rows here, so the new row lands below all of them.
        listRow.Location = CalculateListLoc(itemCount);
        items.Add(listRow);
        this.Controls.Add(listRow);
        listRow.Size = listRow.CollapsedSize;
        ++itemCount;
        this.ResumeLayout();
        // Recomputes every row's position now that the new row has its collapsed size.
        RelayoutItems();
        return true;
    }

    public void RelayoutItems()
    {
        for (int index = 0; index < items.Count; index++)
        {
            items[index].Location = CalculateListLoc(index);
        }
    }

    /// <summary>
    /// Y is the sum, over the rows above, of each row's height plus a 1-pixel gap; rows whose
    /// IsCompact() is true count ExpandedSize, the others CollapsedSize. For example, rows of
    /// height 20 and 30 above put row 2 at Y = 21 + 31 = 52; X is always 0.
    /// </summary>
    private Point CalculateListLoc(int rowIndex)
    {
        if (rowIndex == 0)
            return new Point(0, 0);

        Point returnValue = new Point(0, 0);
        int prevRowHeight = 0;
        for (int index = 0; index < rowIndex; index++)
        {
            if (items[index].IsCompact())
            {
                prevRowHeight += items[index].ExpandedSize.Height + 1;
            } 
            else
            {
                prevRowHeight += items[index].CollapsedSize.Height + 1;
            }
        }
        returnValue.Y = prevRowHeight;
        return returnValue;
    }

    public bool RemoveItem(int index)
    {
        if (index < 0)
            return false;
        if (index >= itemCount)
            return false;
        if(index >= items.Count)
            return false;

        this.SuspendLayout();
        // Assumes Controls holds only the rows, in the same order as items, so the same index
        // removes the same row.
        this.Controls.RemoveAt(index);
        items.RemoveAt(index);
        itemCount--;
        // Rows after the removed one move up to close the gap.
        for (int i = 0; i < items.Count; i++)
        {
            items[i].Location = CalculateListLoc(i);
        }
        this.ResumeLayout();
        return true;
    }

    private void OnClick(CommandKind e, object data)
    {
        if (e == CommandKind.RemoveItem)
        {
            // Only the first row with StartRequested is removed; the break matters because removal
            // shifts later indices and lowers itemCount.
            for (int index = 0; index < itemCount; index++)
            {
                if (items[index].StartRequested)
                {
                    selectedIndex = index;
                    RemoveItem(index);
                    host.RaiseEvent(CommandKind.RemoveItem, null);
                    break;
                }
            }
        }
        else if (e == CommandKind.AddItems)
        {
            host.RaiseEvent(CommandKind.AddItems, null);
        }
        else if (e == CommandKind.RemoveItems)
        {
            host.RaiseEvent(CommandKind.RemoveItems, null);
        }
        else if (e == CommandKind.Clear)
        {
            host.RaiseEvent(CommandKind.Clear, null);
        }
        else if (e == CommandKind.Reset)
        {
            host.RaiseEvent(CommandKind.Reset, null);
        }
        else if (e == CommandKind.Play)
        {
            // If several rows are flagged, the last one wins; every flag is cleared, and -1 is
            // sent when none was set.
            int playIndex = -1;
            for (int index = 0; index < items.Count; index++)
            {
                if (items[index].PlayRequested)
                {
                    playIndex = index;
                }
                items[index].PlayRequested = false;
            }
            host.RaiseEvent(CommandKind.Play, playIndex);
        }
        else if (e == CommandKind.Exit)
        {
            // Raises one Exit per flagged row, clearing each flag before raising.
            for (int index = 0; index < items.Count; index++)
            {
                if (items[index].ExitRequested == true)
                {
                    items[index].ExitRequested = false;
                    host.RaiseEvent(CommandKind.Exit, index);
                }
            }
        }
        else if (e == CommandKind.Help)
        {
            for (int index = 0; index < items.Count; index++)
            {
                if (items[index].HelpRequested == true)
                {
                    items[index].HelpRequested = false;
                    host.RaiseEvent(CommandKind.Help, index);
                }
            }
        }
        else if (e == CommandKind.GetNames)
        {
            host.RaiseEvent(CommandKind.GetNames, null);
        }
    }

    /// <summary>
    /// The parameter hides the selectedIndex field; exactly the matching row is marked running, and
    /// an out-of-range index leaves none running.
    /// </summary>
    public void SelectItem(int selectedIndex)
    {
        for (int index = 0; index < items.Count; index++)
        {
            if (index == selectedIndex)
            {
                items[index].SetRunning(true);
            }
            else
            {
                items[index].SetRunning(false);
            }
            items[index].Refresh();
        }
    }

    public void SetItemVisible(int row, bool isVisible)
    {
        // Passes the inverse of isVisible to SetExpanded and does not reposition the rows.
        items[row].SetExpanded(!isVisible);
    }

    public void RefreshItems()
    {
        for (int rowIndex = 0; rowIndex < items.Count; rowIndex++)
        {
            items[rowIndex].RenderDisplay();
        }
    }

    public void SetEditing(int col, bool checkClearStatus)
    {
        // Sets IsDisabled on every row to checkClearStatus.
        for (int rowIndex = 0; rowIndex < items.Count; rowIndex++)
        {
            items[rowIndex].IsDisabled = checkClearStatus;
        }
    }

    public void SetMetric(bool setToBigSize)
    {
        for (int rowIndex = 0; rowIndex < items.Count; rowIndex++)
        {
            // Only rows whose ShowCaption differs are converted, so repeated calls with the same
            // flag do not rescale twice.
            if (items[rowIndex].ShowCaption != setToBigSize)
            {
                if (setToBigSize == true)
                {
                    // Scales by 1.609 and truncates: 100 becomes 160, and converting back gives
                    // 160 / 1.609 = 99.4, truncated to 99, so a round trip can drop a unit.
                    items[rowIndex].MaxSpeed = (int)(1.609 * items[rowIndex].MaxSpeed);
                    items[rowIndex].AverageSpeed = (int)(1.609 * items[rowIndex].AverageSpeed);
                } 
                else 
                {
                    items[rowIndex].MaxSpeed = (int)(items[rowIndex].MaxSpeed / 1.609);
                    items[rowIndex].AverageSpeed = (int)(items[rowIndex].AverageSpeed / 1.609);
                }
                items[rowIndex].ShowCaption = setToBigSize;
                items[rowIndex].RebuildAndRender();
            }
        }
    }

    #region Component Designer generated code
    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        this.SuspendLayout();
        // 
        // ListPanel
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.Name = "ListPanel";
        this.Size = new System.Drawing.Size(216, 96);
        this.Load += new System.EventHandler(this.ListPanel_Load);
        this.ResumeLayout(false);

    }

    #endregion
}
