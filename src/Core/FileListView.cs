using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using App;
using App.Resources;

namespace Core
{
  // Control that shows items in a hierarchical, sortable list.
  public class FileListView : UserControl
  {
    #region Public types
    // Actions performed on the items of the list.
    public interface IItemActions
    {
      /// <summary>
      /// Called for the first selected item whenever the selection changes.
      /// </summary>
      void OpenItem(Record item);
      /// <summary>
      /// Decides the icon and whether the size column shows a size.
      /// </summary>
      ItemKind GetItemKind(Record item);
      /// <summary>
      /// Called when an item is dragged.
      /// </summary>
      void ToggleItem(Record item);
    }

    /// <summary>
    /// Values are the column indexes, so HandleColumnClick can cast the clicked column. Index 3
    /// sorts by the Created value.
    /// </summary>
    public enum SortColumn
    {
      None = -1,
      Title = 0,
      Size = 1,
      Modified = 2,
      Kind = 3
    }

    public enum ItemKind
    {
      Plain = 0,
      Open = 1,
      Branch = 2,
      Leaf = 3,
      Drive = 4,
      Special = 5
    }
    #endregion

    #region Private fields
    /// <summary>
    /// Pixels per nesting level, used both for drawing and for the check box hit test.
    /// </summary>
    private const int
      IndentWidth = 16;    // Indent per level.

    private bool
      checkBoxes;

    /// <summary>
    /// Must be set before the list shows or selects items, since drawing, item retrieval and
    /// selection call it without a check.
    /// </summary>
    private IItemActions
      actionHandler;        // Handler of the item actions.

    private DiscListView
      listView;             // Control that contains all items.

    private ColumnHeader
      nameColumn,
      sizeColumn,
      modifiedColumn,
      createdColumn;

    private bool
      sortDescending;

    private List<Record>
      items = new List<Record>();
    /// <summary>
    /// Flattened view of items whose indexes are the virtual list indexes. It must be rebuilt
    /// whenever items or an item's Pinned state change.
    /// </summary>
    private readonly List<Record>
      visibleItems = new List<Record>();
    private SortColumn
      sortColumn = SortColumn.None;
    #endregion

    #region Public properties
    [DefaultValue(false)]
    public bool CheckBoxes
    {
      get
      {
        return checkBoxes;
      }
      set
      {
        checkBoxes = value;
      }
    }
    #endregion

    #region Constructors
    // Constructor with control initialization.
    public FileListView()
    {
      this.InitializeComponent();
      WindowUtils.ApplyTheme(listView);
    }
    #endregion

    #region Public methods
    // Return a reference to the list view.
    public ListView ListControl()
    {
      return listView;
    }

    // Sets the handler of the item actions.
    public void SetActionHandler(IItemActions handler)
    {
      actionHandler = handler;
    }

    // Clear the list view.
    public void ClearItems()
    {
      items.Clear();
      visibleItems.Clear();
      // A zero size keeps the virtual list from asking for indexes into the emptied lists.
      listView.VirtualListSize = 0;
    }

    // Sets the small image list to be used to draw the items.
    public void SetSmallImageList(ImageList imageList)
    {
      listView.SmallImageList = imageList;
    }

    // Sets the list of items of the list view.
    public void SetItems(List<Record> newItems)
    {
      // The list is kept by reference, and later changes to it show only after a rebuild.
      items = newItems;
      RebuildVisibleItems();
    }

    // Return the list of currently selected items.
    public List<Record> GetSelectedItems()
    {
      List<Record>
        selected = new List<Record>();

      // Search for selected items and add them to the list.
      foreach (int
        index in listView.SelectedIndices)
      {
        // Virtual lists - the selected index is what the user can see.
        selected.Add(visibleItems[index]);
      }

      // Return the selected items.
      return selected;
    }

    // Adds an item at the top of the list.
    public void AddItem(Record item)
    {
      if (items.Count > 0)
      {
        items.Insert(0, item);
      }
      else
      {
        // List is empty, this is the first item.
        items.Add(item);
      }

      // Rebuild the hierarchy.
      this.RebuildVisibleItems();

      // Force a redraw.
      listView.Invalidate();
    }
    #endregion

    #region Control generation
    // Reorder the list in a fashion so that it can be used for viewing in the control.
    private void RebuildVisibleItems()
    {
      visibleItems.Clear();

      // Start the recursion.
      FlattenItems(visibleItems, items, 0);

      // Update the virtual list.
      listView.VirtualListSize = visibleItems.Count;
    }

    // Fill the list of currently viewable items in the control. Note the level values.
    private void FlattenItems(List<Record> target, List<Record> source, int level)
    {
      // Stop beyond level 256.
      if (level > 256)
      {
        // Levels 0 to 256 are listed. Deeper items, including ones reached through a cycle of
        // children, are left out, so recursion stays bounded.
        return;
      }

      // Add all the items to the list.
      foreach (
        Record item in source)
      {
        // The depth stored here is used as the indent when drawing and hit testing.
        item.Sequence = level;
        target.Add(item);
        // Children of an item that is not pinned stay hidden.
        if (item.Children != null && item.Children.Count > 0 && item.Pinned)
        {
          // This is an expanded item with children, recurse!
          FlattenItems(target, item.Children, level + 1);
        }
      }
    }

    /// <summary>
    /// VirtualMode needs the RetrieveVirtualItem handler, and OwnerDraw hands painting to the draw
    /// handlers.
    /// </summary>
    private void InitializeComponent()
    {
      listView = new DiscListView();
      nameColumn = new ColumnHeader();
      sizeColumn = new ColumnHeader();
      modifiedColumn = new ColumnHeader();
      createdColumn = new ColumnHeader();
      this.SuspendLayout();
      // 
      // listView
      // 
      this.listView.AllowColumnReorder = true;
      this.listView.Columns.AddRange(new ColumnHeader[] {
            this.nameColumn,
            this.sizeColumn,
            this.modifiedColumn,
            this.createdColumn});
      this.listView.Dock = DockStyle.Fill;
      this.listView.HideSelection = false;
      this.listView.Location = new Point(0, 0);
      this.listView.Name = StringTable.CachedText353();
      this.listView.OwnerDraw = true;
      this.listView.Size = new Size(453, 427);
      this.listView.TabIndex = 0;
      this.listView.UseCompatibleStateImageBehavior = false;
      this.listView.View = View.Details;
      this.listView.VirtualMode = true;
      this.listView.ColumnClick += new ColumnClickEventHandler(this.HandleColumnClick);
      this.listView.DrawColumnHeader += new DrawListViewColumnHeaderEventHandler(this.HandleDrawColumnHeader);
      this.listView.DrawItem += new DrawListViewItemEventHandler(this.HandleDrawItem);
      this.listView.DrawSubItem += new DrawListViewSubItemEventHandler(this.HandleDrawSubItem);
      this.listView.ItemDrag += new ItemDragEventHandler(this.HandleItemDrag);
      this.listView.RetrieveVirtualItem += new RetrieveVirtualItemEventHandler(this.HandleRetrieveVirtualItem);
      this.listView.SelectedIndexChanged += new EventHandler(this.HandleSelectedIndexChanged);
      this.listView.DoubleClick += new EventHandler(this.HandleDoubleClick);
      this.listView.KeyDown += new KeyEventHandler(this.HandleKeyDown);
      this.listView.MouseClick += new MouseEventHandler(this.HandleMouseClick);
      // 
      // nameColumn
      // 
      this.nameColumn.Text = StringTable.CachedText354();
      this.nameColumn.Width = 240;
      // 
      // sizeColumn
      // 
      this.sizeColumn.Text = StringTable.CachedText355();
      this.sizeColumn.Width = 120;
      // 
      // modifiedColumn
      // 
      this.modifiedColumn.Text = StringTable.CachedText356();
      this.modifiedColumn.Width = 180;
      // 
      // createdColumn
      // 
      this.createdColumn.Text = StringTable.CachedText357();
      this.createdColumn.Width = 180;
      // 
      // FileListView
      // 
      this.Controls.Add(this.listView);
      this.Name = StringTable.CachedText358();
      this.Size = new Size(453, 427);
      this.ResumeLayout(false);
    }
    #endregion

    #region Control events
    // Invoked when the user selects an item.
    private void HandleSelectedIndexChanged(object sender, EventArgs e)
    {
      // Perform action on the first item.
      if (listView.SelectedIndices.Count == 0)
      {
        return;
      }

      Record
        item =
          visibleItems[listView.SelectedIndices[0]];
      actionHandler.OpenItem(item);
    }

    // Called when the list needs an item, when the user scrolls through it.
    private void HandleRetrieveVirtualItem(object sender, RetrieveVirtualItemEventArgs e)
    {
      // Get a reference to the item.
      Record
        item =
          visibleItems[e.ItemIndex];
      ItemKind kind = actionHandler.GetItemKind(item);

      // Add the new item.
      e.Item = new ListViewItem(item.Name);
      // The record is kept in Tag for the drag and mouse click handlers.
      e.Item.Tag = item;

      // Add the size.
      e.Item.SubItems.Add(kind == ItemKind.Branch || kind == ItemKind.Leaf ? StringTable.CachedText15() : Utilities.FormatSecondsRounded(item.FileSize));

      // Add the remaining columns.
      e.Item.SubItems.Add(item.Modified.ToString());
      e.Item.SubItems.Add(item.Created.ToString());
    }

    // Invoked when an item is double clicked.
    private void HandleDoubleClick(object sender, EventArgs e)
    {
      // Opens an item, or expands it.
      if (listView.SelectedIndices.Count == 0)
      {
        // No item selected.
        return;
      }

      ExpandItem(visibleItems[listView.SelectedIndices[0]]);
    }

    // Invoked when the user hits a key.
    private void HandleKeyDown(object sender, KeyEventArgs e)
    {
      if (e.KeyCode == Keys.Return)
      {
        if (listView.SelectedIndices.Count == 0)
        {
          // No item selected.
          return;
        }

        // Open the item.
        ExpandItem(visibleItems[listView.SelectedIndices[0]]);
      }
      else if (CheckBoxes && e.KeyCode == Keys.Space)
      {
        if (listView.SelectedIndices.Count == 0)
        {
          // No item selected.
          return;
        }

        // Check the item.
        ToggleCheck(visibleItems[listView.SelectedIndices[0]]);
      }
    }
    #endregion

    #region Helper methods
    private void ExpandItem(Record item)
    {
      // Nothing happens unless the item's sink accepts it.
      if (item.Sink.Accepts(item))
      {
        // Only for first time expanding.
        if (item.Children == null || item.Children.Count == 0)
        {
          // Children load only while the list is empty, so an item whose load gave no children
          // loads again on the next expand.
          if (item.Children == null)
          {
            item.Children = new List<Record>();
          }
          this.Cursor = Cursors.AppStarting;
          bool
            loaded = false;

          // Perform the read.
          try
          {
            item.Sink.OnFileFound(item);
            loaded = true;
          }
          catch (Exception ex)
          {
            // A failed load is only logged, and the item is still toggled below.
            Utilities.WriteLog(ex.Message);
          }
          finally
          {
            this.Cursor = Cursors.Default;
          }

          // Add the items to the view.
          if (loaded)
          {
            foreach (Record child in item.Children)
            {
              // If the parent is checked, check the child.
              child.Enabled = item.Enabled;
            }
            // New children follow the current sort column.
            SortItems(item.Children);
          }
        }

        // Toggle the visibility of the child items and invalidate the list.
        item.Pinned = !item.Pinned;

        // Without children the flattened list does not change, so only a redraw is needed.
        if (item.Children.Count > 0)
        {
          // Only rebuild if the item has any child.
          RebuildVisibleItems();
        }
        listView.Invalidate();
      }
    }

    // Used for column header drawing.
    private void HandleDrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
    {
      e.DrawDefault = true;
    }
    #endregion

    #region Item drawing
    // Function that draws an entry.
    private void HandleDrawItem(object sender, DrawListViewItemEventArgs e)
    {
      // All of column 0 is painted here, and HandleDrawSubItem skips that column.
      e.DrawDefault = false;

      // Get the item to be viewed.
      Record
        item = visibleItems[e.ItemIndex];
      ItemKind kind = actionHandler.GetItemKind(item);

      // Width of the images, 20 pixels without an image list.
      int
        iconWidth = listView.SmallImageList == null ? 20 : listView.SmallImageList.ImageSize.Width;
      // With 16-pixel icons at level 2 and check boxes on, the check box is at 40, the icon at 56
      // and the text at 72 pixels from the item's left edge.
      int
        x = iconWidth / 2;

      // Select the image to draw.
      Image
        image;
      if (listView.SmallImageList == null)
      {
        image = null;
      }
      else if (kind == ItemKind.Drive)
      {
        image = listView.SmallImageList.Images[StringTable.CachedText359()];
      }
      else if (kind == ItemKind.Branch)
      {
        // Expanded or closed.
        image = item.Pinned ? listView.SmallImageList.Images[StringTable.CachedText361()] : listView.SmallImageList.Images[StringTable.CachedText360()];
      }
      else if (kind == ItemKind.Leaf)
      {
        image = listView.SmallImageList.Images[StringTable.CachedText362()];
      }
      else if (kind == ItemKind.Open)
      {
        image = listView.SmallImageList.Images[StringTable.CachedText363()];
      }
      else if (kind == ItemKind.Special)
      {
        image = listView.SmallImageList.Images[StringTable.CachedText364()];
      }
      else
      {
        image = listView.SmallImageList.Images[StringTable.CachedText365()];
      }

      // Does the user want to see check boxes?
      if (CheckBoxes)
      {
        CheckBoxRenderer.DrawCheckBox(e.Graphics, new Point(x + e.Bounds.X + item.Sequence * IndentWidth, e.Bounds.Y + 2), item.Enabled ? CheckBoxState.CheckedNormal : CheckBoxState.UncheckedNormal);

        // Move the image to the right.
        x += iconWidth;
      }

      if (image != null)
      {
        e.Graphics.DrawImageUnscaled(image, new Point(x + e.Bounds.X + item.Sequence * IndentWidth, e.Bounds.Y));
      }

      // Draw the text.
      Rectangle
        textBounds = new Rectangle(
          x + e.Bounds.X + iconWidth + item.Sequence * IndentWidth, e.Bounds.Y,
         e.Bounds.Width,
         e.Bounds.Height);
      TextRenderer.DrawText(e.Graphics, e.Item.Text, Font, textBounds, ForeColor, TextFormatFlags.EndEllipsis);
    }

    // Used for sub item drawing.
    private void HandleDrawSubItem(object sender, DrawListViewSubItemEventArgs e)
    {
      e.DrawDefault = false;

      // The first column is drawn with the item.
      if (e.ColumnIndex == 0)
      {
        return;
      }
      e.DrawBackground();
      e.DrawText();
    }
    #endregion

    #region Drag and drop
    // Function used to initialize a drag and drop operation.
    private void HandleItemDrag(object sender, ItemDragEventArgs e)
    {
      if (e.Item == null || !(e.Item is ListViewItem))
      {
        return;
      }

      // Pass the item to the handler.
      Record
        item = (Record)((ListViewItem)e.Item).Tag;
      // The record comes from the Tag set in HandleRetrieveVirtualItem.
      actionHandler.ToggleItem(item);
    }
    #endregion

    #region Hot tracking
    private void HandleMouseClick(object sender, MouseEventArgs e)
    {
      ListViewHitTestInfo
        hit = listView.HitTest(e.Location);
      if (hit.Item == null)
      {
        return;
      }

      // Check if the user hit the check box.
      Record
        item = (Record)hit.Item.Tag;
      // Clicks with X strictly between the indent and 20 pixels past it count as a check box
      // click.
      int
        left = item.Sequence * IndentWidth;
      if (CheckBoxes && e.Location.X > left)
      {
        if (e.Location.X < left + 20)
        {
          // The user pressed the check box.
          ToggleCheck(item);
        }
      }
    }
    #endregion

    #region Sorting
    private void HandleColumnClick(object sender, ColumnClickEventArgs e)
    {
      // Obtain sort column.
      SortColumn column = (SortColumn)e.Column;

      // Invert the sort order for the same column.
      if (column == sortColumn)
      {
        // Clicking the sorted column again reverses the order, and another column starts
        // ascending.
        sortDescending = !sortDescending;
      }
      else
      {
        sortDescending = false;
      }
      sortColumn = column;

      // Perform sorting.
      SortItems(items);
      // The whole tree is sorted, then flattened again so the view follows the new order.
      RebuildVisibleItems();

      // Redraw.
      listView.Invalidate();
    }
    #endregion

    #region Selection
    // Checks or unchecks an entry and all its sub entries.
    private void ToggleCheck(Record item)
    {
      // Every descendant takes the item's new state, whatever its own state was.
      SetCheckedRecursive(item, !item.Enabled);

      // Redraw.
      listView.Invalidate();
    }
    private void SetCheckedRecursive(Record item, bool value)
    {
      item.Enabled = value;
      if (item.Children != null)
      {
        foreach (Record child in item.Children)
        {
          SetCheckedRecursive(child, value);
        }
      }
    }
    #endregion

    #region Sorting
    private void SortItems(List<Record> list)
    {
      // No sorting.
      if (sortColumn == SortColumn.None)
      {
        return;
      }
      // List.Sort is not stable, so items that compare equal may change places.
      list.Sort(
        new Comparison<Record>(
          this.CompareItems));
      foreach (Record item in list)
      {
        // Collapsed subtrees are sorted too, so they are already ordered when expanded.
        if (item.Children != null && item.Children.Count > 0)
        {
          // Recurse.
          SortItems(item.Children);
        }
      }
    }

    // Compares two items by the sort column.
    private int CompareItems(Record first, Record second)
    {
      if (sortColumn == SortColumn.Size)
      {
        if (!sortDescending)
        {
          return first.FileSize.CompareTo(second.FileSize);
        }
        return second.FileSize.CompareTo(first.FileSize);
      }
      else if (sortColumn == SortColumn.Modified)
      {
        if (!sortDescending)
        {
          return first.Modified.CompareTo(second.Modified);
        }
        return second.Modified.CompareTo(first.Modified);
      }
      else if (sortColumn == SortColumn.Kind)
      {
        // The Kind column compares the Created values.
        if (!sortDescending)
        {
          return first.Created.CompareTo(second.Created);
        }
        return second.Created.CompareTo(first.Created);
      }
      // Name.
      if (!sortDescending)
      {
        // Any other column, Title included, sorts by name.
        return first.Name.CompareTo(second.Name);
      }
      return second.Name.CompareTo(first.Name);
    }
    #endregion
  }
}
