/*
 * Collects recovered file records and shows them as a filtered, sorted, collapsible folder tree.
 * Records are queued under the pending lock. ProcessPending moves them into entries keyed by Id,
 * chains records that share an Id through Parent, drops ones judged duplicates, and adds the rest
 * to results and the tree. FilterResults rebuilds results from those chains, SortResults and
 * NumberResults order and number them, and BuildTree files them into DirectoryNode folders.
 * Renumber gives visible nodes preorder indexes, which GetNodeAt looks up through an LRU cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace Core {
 public class SearchIndex {
  /// <summary>
  /// Mode values for SortResults; SortComparer orders 0 by Name, 2 by FileSize, 3 by Created, 4 by
  /// Modified and 5 by the Sink's Describe text or, without a Sink, the Label.
  /// </summary>
  public const int SortByPath=0;
  public const int SortBySize=2;
  public const int SortByDate=3;
  public const int SortByAttribute=4;
  public const int SortByVolume=5;
  public const string DisplayLabel="Dug Up";
  /// <summary>
  /// Null until BuildTree runs; AddToTree, RefreshTree, ExpandNode, CollapseNode, GetNodeSpan and
  /// GetNodeAt all dereference it, so BuildTree has to come first.
  /// </summary>
  private DirectoryNode root;
  public void ClearEntries() {
   lock(entries) {
    entries.Clear();
   }
  }
  public int GetEntryCount() {
   lock(entries) {
    return entries.Count;
   }
  }
  /// <summary>
  /// Normalizes each record and adds it to pending; entries stays untouched until ProcessPending.
  /// Every record needs a Sink, which is told of the find first and then supplies the label prefix
  /// and the offset that becomes the Id.
  /// </summary>
  public void QueueEntries(List<global::App.Record>records) {
   lock(pending) {
    foreach(global::App.Record record in records) {
     record.Name=Utilities.SanitizeFileName(record.Name);
     record.Sink.OnFileFound(record);
     // Only one separator is trimmed at each end, so a Label that starts with two separators keeps
     // one.
     if(record.Label.StartsWith(Utilities.PathSeparator.ToString())) {
      record.Label=record.Label.Substring(1);
     }
     if(record.Label.EndsWith(Utilities.PathSeparator.ToString()))record.Label=record.Label.Substring(0,record.Label.Length-1);
     global::App.Record target=record;
     string prefix=record.Sink.GetLabel();
     char separator=Path.DirectorySeparatorChar;
     // On a system where both separator characters are '/', a Label "/docs/" under a Sink labelled
     // "disk0" becomes "disk0/docs".
     target.Label=prefix+separator.ToString()+record.Label;
     record.Id=record.Sink.GetFileOffset(record);
     if(!record.Visible)record.State=global::Core.EntryState.Existing;
     pending.Add(record);
    }
   }
  }
  public void QueueRecord(global::App.RecordSnapshot snapshot) {
   lock(pending) {
    pending.Add(new global::App.Record(snapshot));
   }
  }
  /// <summary>
  /// Locks pending before entries; other code that takes both must keep that order. Returns false
  /// when nothing was pending. Otherwise it moves every record, empties pending and logs the
  /// elapsed milliseconds.
  /// </summary>
  public bool ProcessPending() {
   int start=Environment.TickCount;
   lock(pending) {
    if(pending.Count==0) {
     return false;
    }
    lock(entries) {
     foreach(global::App.Record record in pending) {
      bool duplicate=false;
      global::App.Record existing;
      if(entries.TryGetValue(record.Id,out existing)) {
       global::App.Record current=existing;
       int depth=0;
       // For a known Id, at most 16 links of the chain are examined. A record is a duplicate when
       // it has an Owner whose lower-cased Name equals the text after the last '.' of a chained
       // record's Describe result. That chained record is then marked Recovered if Visible, and
       // the new record is dropped.
       while(depth++<16) {
        string[]parts=global::App.Record.Describe(current).Split('.');
        string extension=parts.Length==0?App.Resources.StringTable.CachedText15():parts[parts.Length-1].ToLower();
        if(record.Owner!=null&&extension==record.Owner.Name().ToLower()) {
         duplicate=true;
         if(current.Visible)current.State=global::Core.EntryState.Recovered;
        }
        if(duplicate||current.Parent==null)break;
        current=current.Parent;
       }
       // A record that is not a duplicate is linked after the last record visited, which extends
       // the chain.
       if(!duplicate)current.Parent=record;
      }else {
       entries.Add(record.Id,record);
      }
      if(!duplicate) {
       char separator;
       // Records with an Owner are relabelled as separator, CachedText39 folder, separator and
       // upper-cased Owner Name; records with neither Owner nor Sink get the path without the
       // name. AddToTree reads the Label only when there is no Sink.
       if(record.Owner!=null) {
        global::App.Record ownedRecord=record;
        separator=Path.DirectorySeparatorChar;
        string leading=separator.ToString();
        string folder=App.Resources.StringTable.CachedText39();
        separator=Path.DirectorySeparatorChar;
        ownedRecord.Label=leading+folder+separator.ToString()+record.Owner.Name().ToUpper();
       }else if(record.Sink==null) {
        global::App.Record looseRecord=record;
        separator=Path.DirectorySeparatorChar;
        string leading=separator.ToString();
        string folder=App.Resources.StringTable.CachedText39();
        separator=Path.DirectorySeparatorChar;
        looseRecord.Label=leading+folder+separator.ToString();
       }
       // Kept records go into results and the tree at once, without renumbering; RefreshTree then
       // gives them indexes.
       AddToTree(record);
      }
     }
    }
    pending.Clear();
   }
   Console.WriteLine(App.Resources.StringTable.CachedText40()+(Environment.TickCount-start).ToString()+App.Resources.StringTable.CachedText41());
   return true;
  }
  /// <summary>
  /// Rebuilds results from every record of every chain, in ascending Id order. It keeps records
  /// that pass each enabled filter criterion, keeps hidden records only when includeHidden is set,
  /// and, when formats is not null, requires a format match.
  /// </summary>
  public void FilterResults(SearchFilter filter,List<FormatDefinition>formats,bool includeHidden) {
   lock(entries) {
    results.Clear();
    results.Capacity=entries.Count;
    foreach(global::App.Record entry in entries.Values) {
     global::App.Record current=entry;
     while(current!=null) {
      // The finally block steps to the Parent, so each continue below still advances along the
      // chain instead of revisiting the same record.
      try {
       if(!includeHidden && !current.Visible)continue;
       if(filter.UseNameFilter) {
        if(filter.NameCaseSensitive) {
         if(!current.Name.Contains(filter.NameFilterText))continue;
        }else if(!current.Name.ToLower().Contains(filter.NameFilterText.ToLower()))continue;
       }
       // Records without a Sink skip both the path filter and the volume check below.
       if(filter.UsePathFilter&&current.Sink!=null) {
        if(filter.PathCaseSensitive) {
         if(!current.Sink.Describe(current).Contains(filter.PathFilterText))continue;
        }else if(!current.Sink.Describe(current).ToLower().Contains(filter.PathFilterText.ToLower()))continue;
       }
       // Size limits are compared against FileSize, the same field the size sort uses.
       if(filter.UseMinSize&&current.FileSize<filter.MinSize)continue;
       if(filter.UseMaxSize&&current.FileSize>filter.MaxSize)continue;
       if(filter.RequireVolumeMatch&&current.Sink!=null&&!current.Sink.Describe(current).ToLower().Contains(App.Resources.StringTable.CachedText42()))continue;
       if(formats==null) {
        results.Add(current);
       }else {
        foreach(FormatDefinition format in formats) {
         // A record with an Owner passes only if that Owner is one of formats. Without one, it
         // passes when its Record.Describe text ends with a format Name, ignoring case. The first
         // match adds it once and stops the scan.
         if(current.Owner!=null) {
          if(current.Owner!=format)continue;
          results.Add(current);
          break;
         }else if(global::App.Record.Describe(current).ToLower().EndsWith(format.Name().ToLower())) {
          results.Add(current);
          break;
         }
        }
       }
      }finally {
       current=current.Parent;
      }
     }
    }
   }
  }
  public int GetResultCount() {
   return results.Count;
  }
  public List<global::App.Record>GetResults() {
   return results;
  }
  /// <summary>
  /// Generation becomes each result's current position, so after a later SortResults it is out of
  /// step until this runs again.
  /// </summary>
  public void NumberResults() {
   for(int index=0;index<results.Count;index++) {
    results[index].Generation=index;
    results[index].Category=global::Core.ThumbnailState.None;
    results[index].Archived=false;
   }
  }
  /// <summary>
  /// List.Sort is not stable, so records the comparer treats as equal, such as all records in mode
  /// 1, may come back in any order.
  /// </summary>
  public void SortResults(int mode,bool ascending) {
   results.Sort(new SortComparer(mode,ascending));
  }
  /// <summary>
  /// Discards the old tree and files each result under the folders named by its Sink's Describe
  /// text, or by its Label without a Sink. Only root ends expanded, and expanding it numbers the
  /// whole tree.
  /// </summary>
  public void BuildTree() {
   long start=Environment.TickCount;
   root=new DirectoryNode();
   root.LastIndex=root.FirstIndex=0;
   root.Name=App.Resources.StringTable.CachedText43();
   root.ChildDirectories=new List<DirectoryNode>();
   // Maps a whole path to its deepest folder so later records with the same path skip the split;
   // root is seeded under its own name.
   Dictionary<string,DirectoryNode>folders=new Dictionary<string,DirectoryNode>{{root.Name,root}};
   for(int index=0;index<results.Count;index++) {
    global::App.Record record=results[index];
    DirectoryNode fileNode=new DirectoryNode();
    fileNode.Entry=record;
    DirectoryNode folder=null;
    string path=record.Sink!=null?record.Sink.Describe(record):record.Label;
    folders.TryGetValue(path,out folder);
    if(folder==null) {
     string[]segments=path.Split(Path.DirectorySeparatorChar);
     for(int segment=0;segment<segments.Length;segment++) {
      // Segments equal to the CachedText15 text are skipped; each other segment is looked up among
      // the current folder's subfolders, starting at root, and created if absent.
      if(segments[segment]!=App.Resources.StringTable.CachedText15()) {
       DirectoryNode child=folder==null?root.FindChild(segments[segment]):folder.FindChild(segments[segment]);
       if(child==null) {
        child=new DirectoryNode();
        child.Name=segments[segment];
        if(folder==null) {
         child.Parent=root;
         root.ChildDirectories.Add(child);
        }else {
         if(folder.ChildDirectories==null)folder.ChildDirectories=new List<DirectoryNode>();
         child.Parent=folder;
         folder.ChildDirectories.Add(child);
        }
       }
       folder=child;
      }
     }
     if(folder!=null)folders.Add(path,folder);
    }
    if(folder==null) {
     if(root.Files==null)root.Files=new List<DirectoryNode>();
     root.Files.Add(fileNode);
     fileNode.Parent=root;
    }else {
     if(folder.Files==null)folder.Files=new List<DirectoryNode>();
     folder.Files.Add(fileNode);
     fileNode.Parent=folder;
    }
   }
   this.ExpandNode(root);
   Console.WriteLine(App.Resources.StringTable.CachedText44()+(Environment.TickCount-start).ToString()+App.Resources.StringTable.CachedText41());
  }
  /// <summary>
  /// Files a single record the way one BuildTree pass does, without the path cache, and also
  /// appends it to results.
  /// </summary>
  private void AddToTree(global::App.Record record) {
   results.Add(record);
   DirectoryNode fileNode=new DirectoryNode();
   fileNode.Entry=record;
   DirectoryNode folder=null;
   string[]segments=(record.Sink!=null?record.Sink.Describe(record):record.Label).Split(Path.DirectorySeparatorChar);
   for(int segment=0;segment<segments.Length;segment++) {
    if(segments[segment]!=App.Resources.StringTable.CachedText15()) {
     DirectoryNode child=folder==null?root.FindChild(segments[segment]):folder.FindChild(segments[segment]);
     if(child==null) {
      child=new DirectoryNode();
      child.Name=segments[segment];
      if(folder==null) {
       child.Parent=root;
       root.ChildDirectories.Add(child);
      }else {
       if(folder.ChildDirectories==null)folder.ChildDirectories=new List<DirectoryNode>();
       child.Parent=folder;
       folder.ChildDirectories.Add(child);
      }
     }
     folder=child;
    }
   }
   if(folder==null) {
    if(root.Files==null)root.Files=new List<DirectoryNode>();
    root.Files.Add(fileNode);
    fileNode.Parent=root;
   }else {
    if(folder.Files==null)folder.Files=new List<DirectoryNode>();
    folder.Files.Add(fileNode);
    fileNode.Parent=folder;
   }
  }
  public void RefreshTree() {
   root.Renumber();
   nodeCache.Clear();
  }
  /// <summary>
  /// Counts visible rows below root, root itself excluded; with root holding two collapsed folders
  /// and one file, indexes run 0 to 3 and this returns 3.
  /// </summary>
  public int GetNodeSpan() {
   return root.LastIndex-root.FirstIndex;
  }
  public void ExpandNode(DirectoryNode node) {
   node.IsExpanded=true;
   root.Renumber();
   nodeCache.Clear();
  }
  public void CollapseNode(DirectoryNode node) {
   node.IsExpanded=false;
   root.Renumber();
   nodeCache.Clear();
  }
  /// <summary>
  /// Row 0 maps to tree index 1, root's first visible child, because root holds index 0. Lookups
  /// stay cached until the next renumber clears nodeCache.
  /// </summary>
  public DirectoryNode GetNodeAt(int index) {
   index++;
   DirectoryNode node=nodeCache.Get(index);
   if(node==null) {
    node=root.FindNodeByIndex(index);
    nodeCache.Put(index,node);
   }
   return node;
  }
  SortedDictionary<long,global::App.Record>entries=new SortedDictionary<long,global::App.Record>();
  List<global::App.Record>pending=new List<global::App.Record>();
  List<global::App.Record>results=new List<global::App.Record>();
  LruCache<int,DirectoryNode>nodeCache=new LruCache<int,DirectoryNode>(1024);
  string[]keywordGroup1= {App.Resources.StringTable.CachedText45(),App.Resources.StringTable.CachedText46(),App.Resources.StringTable.CachedText47(),App.Resources.StringTable.CachedText48(),App.Resources.StringTable.CachedText49(),App.Resources.StringTable.CachedText50(),App.Resources.StringTable.CachedText51(),App.Resources.StringTable.CachedText52(),App.Resources.StringTable.CachedText53(),App.Resources.StringTable.CachedText54(),App.Resources.StringTable.CachedText55(),App.Resources.StringTable.CachedText56(),App.Resources.StringTable.CachedText57(),App.Resources.StringTable.CachedText58()};
  string[]keywordGroup2= {App.Resources.StringTable.CachedText59(),App.Resources.StringTable.CachedText60(),App.Resources.StringTable.CachedText61(),App.Resources.StringTable.CachedText62(),App.Resources.StringTable.CachedText63(),App.Resources.StringTable.CachedText64(),App.Resources.StringTable.CachedText65(),App.Resources.StringTable.CachedText66(),App.Resources.StringTable.CachedText67(),App.Resources.StringTable.CachedText68(),App.Resources.StringTable.CachedText69()};
  string[]keywordGroup3= {App.Resources.StringTable.CachedText63(),App.Resources.StringTable.CachedText64(),App.Resources.StringTable.CachedText69()};
  string[]keywordGroup4= {App.Resources.StringTable.CachedText61(),App.Resources.StringTable.CachedText62(),App.Resources.StringTable.CachedText67()};
  string[]keywordGroup5= {App.Resources.StringTable.CachedText70(),App.Resources.StringTable.CachedText71(),App.Resources.StringTable.CachedText72(),App.Resources.StringTable.CachedText73(),App.Resources.StringTable.CachedText74(),App.Resources.StringTable.CachedText75(),App.Resources.StringTable.CachedText76(),App.Resources.StringTable.CachedText77(),App.Resources.StringTable.CachedText78(),App.Resources.StringTable.CachedText79(),App.Resources.StringTable.CachedText80(),App.Resources.StringTable.CachedText81()};
  string[]keywordGroup6= {App.Resources.StringTable.CachedText82(),App.Resources.StringTable.CachedText83(),App.Resources.StringTable.CachedText84(),App.Resources.StringTable.CachedText85(),App.Resources.StringTable.CachedText86(),App.Resources.StringTable.CachedText87(),App.Resources.StringTable.CachedText88()};
  /// <summary>
  /// Mode 1 is unhandled and, like any unknown mode, treats all records as equal. Mode 5 takes the
  /// Label of a record without a Sink, as BuildTree does.
  /// </summary>
  class SortComparer:IComparer<global::App.Record> {
   int mode;
   bool ascending=true;
   public SortComparer(int mode,bool ascending) {
    this.mode=mode;
    this.ascending=ascending;
   }
   public int Compare(global::App.Record left,global::App.Record right) {
    if(mode==0) {
     if(!ascending)return right.Name.CompareTo(left.Name);
     return left.Name.CompareTo(right.Name);
    }else if(mode==2) {
     if(!ascending)return right.FileSize.CompareTo(left.FileSize);
     return left.FileSize.CompareTo(right.FileSize);
    }else if(mode==3) {
     if(!ascending)return right.Created.CompareTo(left.Created);
     return left.Created.CompareTo(right.Created);
    }else if(mode==4) {
     if(!ascending)return right.Modified.CompareTo(left.Modified);
     return left.Modified.CompareTo(right.Modified);
    }else if(mode==5) {
     string leftPath=left.Sink!=null?left.Sink.Describe(left):left.Label,rightPath=right.Sink!=null?right.Sink.Describe(right):right.Label;
     if(!ascending)return rightPath.CompareTo(leftPath);
     return leftPath.CompareTo(rightPath);
    }
    return 0;
   }
  }
 }
 /// <summary>
 /// One tree row: either a folder with ChildDirectories and Files, or a file leaf carrying Entry.
 /// FirstIndex and LastIndex hold the node's preorder range among visible rows, as Renumber sets
 /// them.
 /// </summary>
 public class DirectoryNode {
  public DirectoryNode Parent;
  public List<DirectoryNode>ChildDirectories;
  public List<DirectoryNode>Files;
  public global::App.Record Entry;
  public string Name;
  public int FirstIndex;
  public int LastIndex;
  public bool IsExpanded;
  /// <summary>
  /// Linear search for an exact name among subfolders; a node that carries an Entry never returns a
  /// child.
  /// </summary>
  public DirectoryNode FindChild(string name) {
   if(ChildDirectories==null)return null;
   for(int index=0;index<ChildDirectories.Count;index++) {
    if(Entry==null&&ChildDirectories[index].Name==name)return ChildDirectories[index];
   }
   return null;
  }
  public int GetItemCount() {
   return (ChildDirectories!=null?ChildDirectories.Count:0)+(Files!=null?Files.Count:0);
  }
  /// <summary>
  /// Numbers the visible subtree in preorder, starting after this node's FirstIndex, which the
  /// caller sets. Subfolders come first, each spanning its own range, then files at one index each.
  /// A collapsed node keeps a single index. With FirstIndex 0, two collapsed folders and one file
  /// get 1, 2 and 3, and LastIndex becomes 3.
  /// </summary>
  public void Renumber() {
   int next=FirstIndex+1;
   if(IsExpanded) {
    if(ChildDirectories!=null) {
     foreach(DirectoryNode child in ChildDirectories) {
      child.FirstIndex=next;
      if(child.IsExpanded) {
       child.Renumber();
      }else child.LastIndex=next;
      next=child.LastIndex+1;
     }
    }
    if(Files!=null) {
     foreach(DirectoryNode file in Files) {
      file.LastIndex=file.FirstIndex=next;
      next++;
     }
    }
   }
   LastIndex=next-1;
  }
  /// <summary>
  /// Prunes on each node's range. A collapsed folder's range is only its own index, so descendants
  /// still numbered from an earlier pass are never reached.
  /// </summary>
  public DirectoryNode FindNodeByIndex(int index) {
   if(index<FirstIndex||index>LastIndex)return null;
   if(FirstIndex==index)return this;
   if(ChildDirectories!=null) {
    foreach(DirectoryNode child in ChildDirectories) {
     DirectoryNode found=child.FindNodeByIndex(index);
     if(found!=null)return found;
    }
   }
   if(Files!=null) {
    foreach(DirectoryNode file in Files) {
     DirectoryNode found=file.FindNodeByIndex(index);
     if(found!=null)return found;
    }
   }
   return null;
  }
  public bool HasRange() {
   return LastIndex>FirstIndex;
  }
  /// <summary>
  /// Counts ancestors minus one, so root's direct children report 0 and root itself reports -1.
  /// </summary>
  public int GetDepth() {
   int depth=0;
   for(DirectoryNode node=Parent;node!=null;node=node.Parent)depth++;
   return depth-1;
  }
 }
 public static class GlobalSettings {
  public static string CurrentPath;
  public static ScanProgress Progress=new ScanProgress();
  public static ByteEncoder Encoder=new ByteEncoder();
  public static bool UseCache=false;
  public static string RootPrefix=App.Resources.StringTable.CachedText15();
  public static bool HasErrors=false;
  public static bool IncludeHidden=false;
  public static long MaxBytes=50000000;
  public static int DefaultBlockSize=DiskStream.DefaultSectorSize;
  public static bool UseNetwork=false;
  public static bool IndexEnabled=true;
  public static bool Verbose=false;
 }
 public class ScanProgress {
  public long BytesScanned;
  public bool IsComplete;
  public string CurrentItem;
 }
 /// <summary>
 /// Each Use flag switches on its criterion in FilterResults, and the matching text, case and bound
 /// fields are read only when that flag is set; RequireVolumeMatch needs no other field.
 /// </summary>
 public class SearchFilter {
  public bool RequireVolumeMatch;
  public bool UseMinSize;
  public long MinSize;
  public bool UseMaxSize;
  public long MaxSize;
  public bool UseNameFilter;
  public bool NameCaseSensitive;
  public bool UsePathFilter;
  public bool PathCaseSensitive;
  public string NameFilterText=App.Resources.StringTable.CachedText15();
  public string PathFilterText=App.Resources.StringTable.CachedText15();
 }
 public class ByteEncoder {
  public int Revision;
  public const int Default=0;
  public const int Utf8=1;
  public const int Unicode=2;
  public const int BigEndianUnicode=3;
  public const int Encoded=4;
  /// <summary>
  /// Encoded removes two texts from the input and reads the rest as hex through
  /// Utilities.HexToBytes. Utf8, Unicode and BigEndianUnicode use the matching .NET encodings.
  /// Default and any unknown code fall back to ASCII.
  /// </summary>
  public static byte[]EncodeText(string text,int encoding) {
   if(encoding==Encoded)return Utilities.HexToBytes(text.Replace(App.Resources.StringTable.CachedText89(),App.Resources.StringTable.CachedText15()).Replace(App.Resources.StringTable.CachedText90(),App.Resources.StringTable.CachedText15()));
   if(encoding==Utf8)return System.Text.Encoding.UTF8.GetBytes(text);
   if(encoding==Unicode)return System.Text.Encoding.Unicode.GetBytes(text);
   if(encoding==BigEndianUnicode)return System.Text.Encoding.BigEndianUnicode.GetBytes(text);
   return System.Text.Encoding.ASCII.GetBytes(text);
  }
  public string BlankText=App.Resources.StringTable.CachedText15();
 }
 public static class DriveScanner {
  /// <summary>
  /// Tries each candidate device name as a DiskStream with the default sector size, RootPrefix
  /// first when it is not empty. Names whose constructor throws are skipped silently, so the list
  /// holds only streams that were created.
  /// </summary>
  public static List<DiskStream>BuildDriveSources() {
   var sources=new List<DiskStream>();
   var names=new List<string>();
   if(GlobalSettings.RootPrefix!=null&&GlobalSettings.RootPrefix.Length>0) {
    names.Add(GlobalSettings.RootPrefix);
   }
   if(Utilities.IsWindows) {
    for(int drive=0;drive<16;drive++)names.Add(App.Resources.StringTable.CachedText91()+drive);
    for(int cdrom=0;cdrom<4;cdrom++)names.Add(App.Resources.StringTable.CachedText92()+cdrom);
    names.Add(App.Resources.StringTable.CachedText93());
    names.Add(App.Resources.StringTable.CachedText94());
   }else {
    // Off Windows: letters a to m after two prefixes and digits 0 to 7 after four others, 13 times
    // 2 plus 8 times 4, or 58 names; Windows gets 22.
    for(char letter='a';letter<'n';letter++)names.Add(App.Resources.StringTable.CachedText95()+letter);
    for(char letter='a';letter<'n';letter++)names.Add(App.Resources.StringTable.CachedText96()+letter);
    for(char digit='0';digit<'8';digit++)names.Add(App.Resources.StringTable.CachedText97()+digit);
    for(char digit='0';digit<'8';digit++)names.Add(App.Resources.StringTable.CachedText98()+digit);
    for(char digit='0';digit<'8';digit++)names.Add(App.Resources.StringTable.CachedText99()+digit);
    for(char digit='0';digit<'8';digit++)names.Add(App.Resources.StringTable.CachedText100()+digit);
   }
   foreach(string name in names) {
    try {
     var stream=new DiskStream(null,name,DiskStream.DefaultSectorSize);
     sources.Add(stream);
    }catch {}
   }
   return sources;
  }
  /// <summary>
  /// On Windows only, groups drive names, with the CachedText101 text removed, under their volume
  /// labels; other systems get an empty map. Network drives and empty labels are left out, and
  /// drives sharing a label share a list. A drive that throws is logged and skipped.
  /// </summary>
  public static Dictionary<string,List<string>>GroupDriveNames(List<DriveInfo>drives) {
   var groups=new Dictionary<string,List<string>>();
   if(Utilities.IsWindows) {
    try {
     foreach(var drive in drives) {
      try {
       if(drive.DriveType==DriveType.Network)continue;
       var label=NativeMethods2.ReadVolumeLabel(drive);
       if(label.Length==0)continue;
       if(!groups.ContainsKey(label))groups.Add(label,new List<string>());
       groups[label].Add(drive.Name.Replace(App.Resources.StringTable.CachedText101(),App.Resources.StringTable.CachedText15()));
      }catch(Exception ex) {
       Utilities.WriteLog(App.Resources.StringTable.CachedText102()+ex.Message);
      }
     }
    }catch {}
   }
   return groups;
  }
  /// <summary>
  /// A repeated drive name makes Dictionary.Add throw; that drive is logged and dropped, and the
  /// first entry keeps its value.
  /// </summary>
  public static Dictionary<string,long>GetFreeSpaceByDrive(List<DriveInfo>drives) {
   var freeSpace=new Dictionary<string,long>();
   if(Utilities.IsWindows) {
    try {
     foreach(var drive in drives) {
      try {
       if(drive.DriveType==DriveType.Network)continue;
       freeSpace.Add(drive.Name.Replace(App.Resources.StringTable.CachedText101(),App.Resources.StringTable.CachedText15()),drive.AvailableFreeSpace);
      }catch(Exception ex) {
       Utilities.WriteLog(App.Resources.StringTable.CachedText102()+ex.Message);
      }
     }
    }catch {}
   }
   return freeSpace;
  }
  /// <summary>
  /// Tests the lower-cased MediaType against five texts in order and returns the text for the first
  /// one it contains, or CachedText103 when none match; two of the tests return a text other than
  /// the one they test for.
  /// </summary>
  public static string GetDriveKind(DiskStream stream) {
   string kind=App.Resources.StringTable.CachedText103();
   if(stream.MediaType().ToLower().Contains(App.Resources.StringTable.CachedText104())) {
    kind=App.Resources.StringTable.CachedText105();
   }else if(stream.MediaType().ToLower().Contains(App.Resources.StringTable.CachedText106())) {
    kind=App.Resources.StringTable.CachedText106();
   }else if(stream.MediaType().ToLower().Contains(App.Resources.StringTable.CachedText107())) {
    kind=App.Resources.StringTable.CachedText107();
   }else if(stream.MediaType().ToLower().Contains(App.Resources.StringTable.CachedText108())) {
    kind=App.Resources.StringTable.CachedText104();
   }else if(stream.MediaType().ToLower().Contains(App.Resources.StringTable.CachedText109())) {
    kind=App.Resources.StringTable.CachedText109();
   }
   return kind;
  }
  public static bool IsRemovableDrive(DiskStream stream) {
   return stream.MediaType().ToLower().Contains(App.Resources.StringTable.CachedText104())||stream.MediaType().ToLower().Contains(App.Resources.StringTable.CachedText108())||stream.MediaType().ToLower().Contains(App.Resources.StringTable.CachedText107());
  }
 }
}
