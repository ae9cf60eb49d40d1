/*
 * Builds and caches list-view thumbnails on a low-priority background thread. Callers queue
 * records with AddEntry. The worker picks the first Requested record that has no cached image,
 * reads its bytes through the record's Sink or from a slice of the disk, lets a Carver decode a
 * preview, and scales it to the slot size. The result goes to the UI thread through the owner
 * control's Invoke. There Complete stores it in the id-keyed cache and an ImageList slot, then
 * raises the completed callback. ApplyState later maps each list item to its slot, the loading
 * image or the failed image, and the entry list and cache are shared between threads under a lock
 * on this object.
 */
using App;
using App.Resources;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Core
{
	public class ThumbnailCache
	{
		private int thumbWidth;

		private int thumbHeight;

		private const int ImageSlotCount = 256;

		private const int MaxCachedThumbnails = 4096;

		/// <summary>
		/// Control whose Invoke carries each finished thumbnail onto the UI thread; Stop keeps its
		/// messages pumping while waiting so that call can return.
		/// </summary>
		private readonly Control owner;

		/// <summary>
		/// Supplies the sector size and, for entries that are not Record, the bytes read through a
		/// SliceStream while this object is locked.
		/// </summary>
		private readonly DiskStream disk;

		/// <summary>
		/// Multiplier applied to the base thumbnail width in Initialize.
		/// </summary>
		private readonly float scale;

		/// <summary>
		/// Callback run from Complete on the UI thread after each entry is marked Loaded or Failed.
		/// </summary>
		private ThumbnailReadyHandler completed;

		public int GetThumbWidth()
		{
			return this.thumbWidth;
		}

		private void SetThumbWidth(int value)
		{
			this.thumbWidth = value;
		}

		public int GetThumbHeight()
		{
			return this.thumbHeight;
		}

		private void SetThumbHeight(int value)
		{
			this.thumbHeight = value;
		}

		/// <summary>
		/// Adds a handler without a lock: it combines onto the value it last read and retries until
		/// CompareExchange confirms no other thread replaced the delegate in between.
		/// </summary>
		public void AddCompleted(ThumbnailReadyHandler handler)
		{
			ThumbnailReadyHandler current = this.completed;
			ThumbnailReadyHandler previous;
			do
			{
				previous = current;
				ThumbnailReadyHandler combined = (ThumbnailReadyHandler)Delegate.Combine(previous, handler);
				current = Interlocked.CompareExchange(ref this.completed, combined, previous);
			}
			while (!object.ReferenceEquals(current, previous));
		}

		/// <summary>
		/// Mirror of AddCompleted using Delegate.Remove; removing a handler that was never added
		/// leaves the delegate unchanged.
		/// </summary>
		public void RemoveCompleted(ThumbnailReadyHandler handler)
		{
			ThumbnailReadyHandler current = this.completed;
			ThumbnailReadyHandler previous;
			do
			{
				previous = current;
				ThumbnailReadyHandler remaining = (ThumbnailReadyHandler)Delegate.Remove(previous, handler);
				current = Interlocked.CompareExchange(ref this.completed, remaining, previous);
			}
			while (!object.ReferenceEquals(current, previous));
		}

		public ImageList GetImageList()
		{
			return this.imageList;
		}

		private void SetImageList(ImageList value)
		{
			this.imageList = value;
		}

		/// <summary>
		/// Records waiting for or holding a thumbnail, in the order the worker scans them; guarded
		/// by the lock on this object.
		/// </summary>
		private readonly List<RecordBase> entries = new List<RecordBase>();

		/// <summary>
		/// Finished thumbnails keyed by record Id, so a record that leaves and rejoins the list can
		/// be shown without extracting it again.
		/// </summary>
		private readonly Dictionary<long, Image> cache = new Dictionary<long, Image>();

		/// <summary>
		/// Ids in insertion order, used by Complete to evict the oldest cache entries first.
		/// </summary>
		private readonly Queue<long> cacheOrder = new Queue<long>();

		private Thread worker;

		/// <summary>
		/// Set by Stop; the worker checks it at the top of each pass and before each Invoke.
		/// </summary>
		private bool stopRequested;

		private ImageList imageList;

		/// <summary>
		/// Starts at the Normal size; calling Initialize again rebuilds the ImageList at another
		/// size.
		/// </summary>
		public ThumbnailCache(Control owner, float scale, DiskStream disk, Image loadingImage, Image failedImage)
		{
			this.owner = owner;
			this.disk = disk;
			this.scale = scale;
			this.Initialize(ThumbnailSize.Normal, loadingImage, failedImage);
		}

		/// <summary>
		/// Replaces the ImageList with a new one sized to the scaled thumbnail, whose height is
		/// three quarters of its width.
		/// </summary>
		public void Initialize(ThumbnailSize size, Image loadingImage, Image failedImage)
		{
			if (size == ThumbnailSize.Tiny)
			{
				this.SetThumbWidth(80);
			}
			else if (size == ThumbnailSize.Large)
			{
				this.SetThumbWidth(160);
			}
			else if (size == ThumbnailSize.Huge)
			{
				this.SetThumbWidth(220);
			}
			else
			{
				this.SetThumbWidth(100);
			}
			this.SetThumbWidth((int)((float)this.GetThumbWidth() * this.scale));
			// Example: Normal at scale 1.5 gives 150 by 112, while Huge at scale 1.25 gives 275,
			// capped to 256 by 192.
			if (this.GetThumbWidth() > 256)
			{
				this.SetThumbWidth(256);
			}
			this.SetThumbHeight(this.GetThumbWidth() * 3 / 4);
			Utilities.WriteLog(StringTable.dm());
			this.SetImageList(new ImageList
			{
				ColorDepth = ColorDepth.Depth32Bit,
				ImageSize = new Size(this.GetThumbWidth(), this.GetThumbHeight()),
				TransparentColor = Color.Transparent
			});
			// Slots 0 to 255 are reused in rotation by list index modulo 256. The two images
			// appended after them land at indexes 256 (failed) and 257 (loading), the indexes
			// ApplyState gives.
			for (int i = 0; i < 256; i++)
			{
				this.GetImageList().Images.Add(loadingImage);
			}
			this.GetImageList().Images.Add(failedImage);
			this.GetImageList().Images.Add(loadingImage);
		}

		/// <summary>
		/// Does nothing while a worker exists; Stop clears the field so a later call starts a new
		/// thread.
		/// </summary>
		public void StartWorker()
		{
			if (this.worker == null)
			{
				this.stopRequested = false;
				this.worker = new Thread(new ThreadStart(this.WorkerLoop))
				{
					Priority = ThreadPriority.Lowest
				};
				this.worker.Start();
			}
		}

		/// <summary>
		/// Waits for the worker to see the flag. Application.DoEvents keeps the UI thread pumping,
		/// which the worker may need in order to return from owner.Invoke; without it both threads
		/// could wait on each other.
		/// </summary>
		public void Stop()
		{
			this.stopRequested = true;
			while (this.worker != null && this.worker.IsAlive)
			{
				Thread.Sleep(100);
				Application.DoEvents();
			}
			this.worker = null;
			this.entries.Clear();
			this.cache.Clear();
		}

		/// <summary>
		/// Runs on the worker thread until Stop sets the flag; an exception escaping the loop is
		/// logged and ends the thread.
		/// </summary>
		private void WorkerLoop()
		{
			// One LoadContext is reused by every pass. Because Invoke blocks until Complete
			// returns, CurrentEntry is not overwritten before Complete has read it.
			LoadContext context = new LoadContext();
			context.Owner = this;
			try
			{
				context.CurrentEntry = null;
				Image image = null;
				string text = null;
				ExtractStatus status = ExtractStatus.None;
				while (!this.stopRequested)
				{
					CompletionContext completion = new CompletionContext();
					completion.Context = context;
					completion.Context.CurrentEntry = null;
					object obj = this;
					bool flag = false;
					try
					{
						// Takes the first entry that is Requested and not yet cached; the lock is
						// released before extraction so AddEntry and ApplyState are not held up.
						Monitor.Enter(obj, ref flag);
						using (List<RecordBase>.Enumerator enumerator = this.entries.GetEnumerator())
						{
							while (enumerator.MoveNext())
							{
								RecordBase entry = enumerator.Current;
								if (!this.cache.ContainsKey(entry.Id) && entry.Category == ThumbnailState.Requested)
								{
									completion.Context.CurrentEntry = entry;
									break;
								}
							}
						}
					}
					finally
					{
						if (flag)
						{
							Monitor.Exit(obj);
						}
					}
					if (completion.Context.CurrentEntry == null)
					{
						// Nothing to load, so wait 200 ms before scanning again.
						Thread.Sleep(200);
					}
					else
					{
						image = null;
						text = null;
						status = ExtractStatus.None;
						try
						{
							// Record entries are read through their Sink into memory. A first
							// extract limited to one sector supplies the bytes for format
							// detection.
							if (completion.Context.CurrentEntry is Record)
							{
								using (MemoryStream stream = new MemoryStream())
								{
									(completion.Context.CurrentEntry as Record).Sink.Extract(completion.Context.CurrentEntry as Record, stream, (ulong)((long)this.disk.SectorSize()));
									byte[] header = new byte[this.disk.SectorSize()];
									// Reads at most one sector for detection, or fewer bytes when
									// the entry's FileSize is smaller than a sector.
									int count = (completion.Context.CurrentEntry.FileSize < (long)this.disk.SectorSize()) ? ((int)completion.Context.CurrentEntry.FileSize) : this.disk.SectorSize();
									stream.Seek(0L, SeekOrigin.Begin);
									stream.Read(header, 0, count);
									Carver carver = null;
									// Each registered carver tries Detect on the header with no
									// disk and offset 0, and the first match wins. With no match,
									// image stays null and the entry ends up Failed.
									foreach (Carver candidate in CarverRegistry.Carvers())
									{
										if (candidate.Detect(header, null, 0L) != null)
										{
											carver = candidate;
											break;
										}
									}
									if (carver != null)
									{
										// Rewinds and extracts again with a 20,000,000-byte limit
										// so the carver sees enough of the file to build a
										// preview.
										stream.Seek(0L, SeekOrigin.Begin);
										(completion.Context.CurrentEntry as Record).Sink.Extract(completion.Context.CurrentEntry as Record, stream, 20000000uL);
										stream.Seek(0L, SeekOrigin.Begin);
										carver.Extract(stream, ref image, ref text, ref status, new MetadataSink(), true);
									}
								}
							}
							else
							{
								// Other entries are read from the disk at their Id for FileSize
								// bytes and decoded by their owner's carver. The disk object stays
								// locked for the whole read so the slice's seeks are not
								// interleaved with other holders of that lock.
								DiskStream lockedDisk = this.disk;
								bool flag2 = false;
								try
								{
									Monitor.Enter(lockedDisk, ref flag2);
									using (SliceStream stream = new SliceStream(this.disk, completion.Context.CurrentEntry.Id, completion.Context.CurrentEntry.FileSize))
									{
										completion.Context.CurrentEntry.Owner.carver.Extract(stream, ref image, ref text, ref status, new MetadataSink(), true);
									}
								}
								finally
								{
									if (flag2)
									{
										Monitor.Exit(lockedDisk);
									}
								}
							}
						}
						catch (Exception ex)
						{
							// Extraction errors are logged and the pass goes on to scale whatever
							// image was set, if any.
							Utilities.WriteLog(new StringBuilder().Append(StringTable.dN()).Append(ex.Message).Append(StringTable.dn()).Append(ex.StackTrace).ToString());
						}
						completion.Thumbnail = null;
						if (image != null)
						{
							// Only the scaled copy is kept and the decoded source is disposed. A
							// null Thumbnail, from no image or a scaling error, makes Complete
							// mark the entry Failed.
							this.ScaleThumbnail(ref image, ref completion.Thumbnail);
							image.Dispose();
						}
						// Once stopping, the Invoke is skipped so a UI thread busy in Stop is not
						// asked to run Complete.
						if (this.stopRequested)
						{
							break;
						}
						this.owner.Invoke(new MethodInvoker(completion.Complete));
					}
				}
			}
			catch (Exception ex)
			{
				Utilities.WriteLog(new StringBuilder().Append(StringTable.dO()).Append(ex.Message).Append(StringTable.dn()).Append(ex.StackTrace).ToString());
			}
		}

		/// <summary>
		/// Empties the work list. Cached thumbnails survive unless clearCache is true, so re-added
		/// records can reuse them.
		/// </summary>
		public void ClearEntries(bool clearCache = false)
		{
			Monitor.Enter(this);
			try
			{
				if (clearCache)
				{
					this.cacheOrder.Clear();
					this.cache.Clear();
				}
				this.entries.Clear();
			}
			finally
			{
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Duplicates are ignored and keep their current state; new entries are marked Requested
		/// for the worker.
		/// </summary>
		public void AddEntry(RecordBase entry)
		{
			Monitor.Enter(this);
			try
			{
				if (!this.entries.Contains(entry))
				{
					entry.Category = ThumbnailState.Requested;
					this.entries.Add(entry);
				}
			}
			finally
			{
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Non-Archived entries are marked Requested and then removed by the IsPending filter. Only
		/// entries flagged Archived stay in the list, and their flag is cleared for the next reset.
		/// </summary>
		public void ResetEntries()
		{
			Monitor.Enter(this);
			try
			{
				foreach (RecordBase current in this.entries)
				{
					if (!current.Archived)
					{
						current.Category = ThumbnailState.Requested;
					}
				}
				// The filter delegate is created once and kept in a static field.
				this.entries.RemoveAll(PredicateCache.PendingFilter ?? (PredicateCache.PendingFilter = new Predicate<RecordBase>(PredicateCache.Instance.IsPending)));
				foreach (RecordBase current2 in this.entries)
				{
					current2.Archived = false;
				}
			}
			finally
			{
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// An entry at or below Requested shows the loading image unless its Id is cached. If it is
		/// cached, the image is copied into slot index % 256 and the entry becomes Loaded; for
		/// example, index 300 uses slot 44, shared with index 44. The state returned is Requested
		/// in that branch even when the cache filled it, and otherwise the entry's own Category.
		/// </summary>
		public ThumbnailState ApplyState(ListViewItem item, int index, RecordBase entry)
		{
			ThumbnailState state;
			Monitor.Enter(this);
			try
			{
				state = entry.Category;
				if (entry.Category <= ThumbnailState.Requested)
				{
					state = ThumbnailState.Requested;
					item.ImageIndex = 257;
					if (this.cache.ContainsKey(entry.Id))
					{
						this.GetImageList().Images[index % 256] = this.cache[entry.Id];
						entry.Category = ThumbnailState.Loaded;
					}
				}
				if (entry.Category == ThumbnailState.Loaded)
				{
					item.ImageIndex = index % 256;
				}
				else if (entry.Category == ThumbnailState.Failed)
				{
					item.ImageIndex = 256;
				}
			}
			finally
			{
				Monitor.Exit(this);
			}
			return state;
		}

		/// <summary>
		/// Draws source centred on a blank canvas of thumbnail size. Smaller images keep their
		/// size, while larger ones shrink by the larger of the two ratios. Example: 400 by 200 into
		/// 100 by 75 gives ratios 4 and 2.67, so it is drawn 100 by 50 at (0, 12). On error
		/// thumbnail is set to null.
		/// </summary>
		private void ScaleThumbnail(ref Image source, ref Image thumbnail)
		{
			try
			{
				thumbnail = new Bitmap(this.GetThumbWidth(), this.GetThumbHeight(), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
				if (source.Width <= this.GetThumbWidth() && source.Height <= this.GetThumbHeight())
				{
					// Example: 60 by 40 centred in 100 by 75 lands at (20, 17).
					Rectangle destRect = new Rectangle(this.GetThumbWidth() / 2 - source.Width / 2, this.GetThumbHeight() / 2 - source.Height / 2, source.Width, source.Height);
					Graphics.FromImage(thumbnail).DrawImage(source, destRect);
				}
				else
				{
					double widthRatio = (double)source.Width / (double)this.GetThumbWidth();
					double heightRatio = (double)source.Height / (double)this.GetThumbHeight();
					int height;
					int width;
					if (heightRatio > widthRatio)
					{
						height = (int)((double)source.Height / heightRatio);
						width = (int)((double)source.Width / heightRatio);
					}
					else
					{
						width = (int)((double)source.Width / widthRatio);
						height = (int)((double)source.Height / widthRatio);
					}
					Rectangle destRect2 = new Rectangle(this.GetThumbWidth() / 2 - width / 2, this.GetThumbHeight() / 2 - height / 2, width, height);
					Graphics.FromImage(thumbnail).DrawImage(source, destRect2);
				}
			}
			catch (Exception ex)
			{
				Utilities.WriteLog(new StringBuilder().Append(StringTable.@do()).Append(ex.Message).ToString());
				thumbnail = null;
			}
		}

		/// <summary>
		/// Logs the captured stack of the worker thread, if one has been started.
		/// </summary>
		public void ReportWorkerState()
		{
			if (this.worker != null)
			{
				Utilities.WriteLog(Utilities.CaptureThreadStack(this.worker));
			}
		}

		public enum ThumbnailSize
		{
			Tiny,
			Normal,
			Large,
			Huge
		}

		public delegate void ThumbnailReadyHandler();

		[Serializable]
		private sealed class PredicateCache
		{
			public static readonly PredicateCache Instance = new PredicateCache();

			public static Predicate<RecordBase> PendingFilter;

			internal bool IsPending(RecordBase entry)
			{
				return !entry.Archived;
			}
		}

		/// <summary>
		/// Shared by all passes of one worker run; CurrentEntry is the record being loaded in the
		/// current pass.
		/// </summary>
		private sealed class LoadContext
		{
			public ThumbnailCache Owner;

			public RecordBase CurrentEntry;
		}

		/// <summary>
		/// Carries one pass's scaled result to the UI thread.
		/// </summary>
		private sealed class CompletionContext
		{
			public Image Thumbnail;

			public LoadContext Context;

			/// <summary>
			/// Runs on the UI thread through Invoke, so it can touch the image list without the
			/// lock; the cache, which the worker reads, is changed under it.
			/// </summary>
			internal void Complete()
			{
				try
				{
					if (this.Thumbnail != null)
					{
						lock (this.Context.Owner)
						{
							this.Context.Owner.cache[this.Context.CurrentEntry.Id] = this.Thumbnail;
							this.Context.Owner.cacheOrder.Enqueue(this.Context.CurrentEntry.Id);
							// Past 4096 cached images the 100 oldest Ids are evicted, so 4097
							// entries drop to 3997.
							if (this.Context.Owner.cacheOrder.Count > 4096)
							{
								for (int i = 0; i < 100; i++)
								{
									this.Context.Owner.cache.Remove(this.Context.Owner.cacheOrder.Dequeue());
								}
							}
						}
						// The ImageList slot is chosen from the entry's Generation modulo 256.
						this.Context.Owner.GetImageList().Images[(int)(this.Context.CurrentEntry.Generation % 256)] = this.Thumbnail;
						this.Context.CurrentEntry.Category = ThumbnailState.Loaded;
					}
					else
					{
						this.Context.CurrentEntry.Category = ThumbnailState.Failed;
					}
					// Raised for both outcomes; an exception here, including one thrown by a
					// handler, is logged.
					this.Context.Owner.completed();
				}
				catch (Exception ex)
				{
					Utilities.WriteLog(new StringBuilder().Append(StringTable.iw()).Append(ex.Message).Append(StringTable.dn()).Append(ex.StackTrace).ToString());
				}
			}
		}
	}
}
