/*
 * A WinForms panel that shows one disk entry on two tabs: a details list with a preview (image,
 * plain text, rich text or audio buttons), and a hex dump of one sector. Each kind of load (entry,
 * text, hex, audio) runs on its own new thread and carries a ValueHolder token. Starting a new
 * load of the same kind marks the previous token Cancelled, so an older worker drops its result
 * instead of overwriting newer output. Workers lock diskStream around each seek and read, then use
 * Invoke to hand their results to an Apply method on the UI thread. RemoveFromParent cancels every
 * token and releases the sound objects.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Media;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Resources;
using Core;
using App;
using App.Resources;

namespace FileFormats
{
	/// <summary>
	/// Shows the details, preview and raw sectors of a disk entry.
	/// </summary>
	public class EntryViewer : FileDragPanel
	{
		/// <summary>
		/// Raised with the sector chosen in the hex view.
		/// </summary>
		/// <param name="position">Sector number</param>
		public delegate void PositionChangedHandler(long position);

		/// <summary>
		/// Picks how FormatHexDump decodes the character column. The context menu sets the value
		/// and it starts as Ansi.
		/// </summary>
		private enum TextEncodingMode
		{
			Ascii = 0,
			Ansi = 1,
			Oem = 2,
			Ebcdic = 3
		}

		/// <summary>
		/// Shared by every worker and also used as their lock object. RemoveFromParent sets it to
		/// null.
		/// </summary>
		private DiskStream diskStream;
		/// <summary>
		/// Set only by ApplyLoadedEntry. button2_Click reads it to choose what to load as audio.
		/// </summary>
		private RecordBase currentEntry;
		private SoundPlayer playSound;
		private Stream audioStream;
		/// <summary>
		/// Default image shown whenever there is no preview image or the preview cannot be
		/// assigned.
		/// </summary>
		private Image xImage;
		/// <summary>
		/// Multicast handler list. AddPositionChanged and RemovePositionChanged change it without a
		/// lock, and button1_Click invokes it.
		/// </summary>
		private PositionChangedHandler EventSkipKbyte;
		private bool boImageScale = true; /* True == scale the image, False == original size */
		private TextEncodingMode encodingMode = TextEncodingMode.Ansi;
		/// <summary>
		/// One token per kind of work. A worker keeps its own token reference, so replacing this
		/// field does not change what an already running worker checks.
		/// </summary>
		private Utilities.ValueHolder entryToken = new Utilities.ValueHolder();
		private Utilities.ValueHolder textToken = new Utilities.ValueHolder();
		private Utilities.ValueHolder hexToken = new Utilities.ValueHolder();
		private Utilities.ValueHolder audioToken = new Utilities.ValueHolder();

		#region Fields
		private IContainer components;
		private TabControl tabControl1;
		private TabPage tabPageObf;
		private Panel panelObf;
		private Panel panelDibf;
		private Core.SafePictureBox pictureBoxDibf;
		private Splitter splitterObf;
		private DiscListView listViewObf;
		private ColumnHeader columnId;
		private ColumnHeader columnValue;
		private ContextMenuStrip contextMenuStripImage;
		private ToolStripMenuItem scaleImageToolStripMenuItem;
		private TextBox textboxCodeObf;
		private Panel panel1;
		private Button button2;
		private RichTextBox textToRFB;
		private ToolTip toolTipHex;
		private Button button3;
		private TabPage tabPageHex;
		private Label labelHexSkipKbyte;
		private NumericUpDown numericHexKbyte;
		private Button button1;
		private ContextMenuStrip contextMenuStrip1;
		private ToolStripMenuItem setCharsets;
		private ToolStripMenuItem asciiToolStripMenuItem;
		private ToolStripMenuItem iSO88591ASCIIExtendedToolStripMenuItem;
		private ToolStripMenuItem asciiIBM866ToolStripMenuItem;
		private ToolStripMenuItem asciiIBM437ToolStripMenuItem;
		private Panel panel2;
		private TextBox textboxHex;
		#endregion Fields

		/// <summary>
		/// Adds a handler for the chosen sector.
		/// </summary>
		/// <param name="pEventSkipKbyte">Handler</param>
		public void AddPositionChanged(PositionChangedHandler pEventSkipKbyte)
		{
			// Lock-free add: combine the handler with a snapshot, then publish only if the field
			// still holds that snapshot. If another thread changed the field in between,
			// CompareExchange returns the newer value and the loop retries with it.
			PositionChangedHandler pxEvent = EventSkipKbyte;
			PositionChangedHandler pxPrevious;

			do
			{
				pxPrevious = pxEvent;
				PositionChangedHandler pxTemp = (PositionChangedHandler)Delegate.Combine(pxPrevious, pEventSkipKbyte);
				pxEvent = System.Threading.Interlocked.CompareExchange(ref EventSkipKbyte, pxTemp, pxPrevious);
			} while (pxEvent != pxPrevious);
		}

		/// <summary>
		/// Removes a handler for the chosen sector.
		/// </summary>
		/// <param name="pEventSkipKbyte">Handler</param>
		public void RemovePositionChanged(PositionChangedHandler pEventSkipKbyte)
		{
			PositionChangedHandler pxEvent = EventSkipKbyte;
			PositionChangedHandler pxPrevious;

			do
			{
				pxPrevious = pxEvent;
				// Delegate.Remove returns the list unchanged when the handler is absent. The
				// exchange then succeeds on its first pass and nothing changes.
				PositionChangedHandler pxTemp = (PositionChangedHandler)Delegate.Remove(pxPrevious, pEventSkipKbyte);
				pxEvent = System.Threading.Interlocked.CompareExchange(ref EventSkipKbyte, pxTemp, pxPrevious);
			} while (pxEvent != pxPrevious);
		}

		#region Constructors
		/// <summary>Initializes a new instance of the <see cref="EntryViewer"/> class.</summary>
		/// <param name="pPrimaryWindow">Owning window</param>
		/// <param name="pDisk">Disk to read from</param>
		/// <param name="pDefaultImage">Image shown when there is no preview</param>
		/// <param name="pImageValue">Resources holding the button icons</param>
		public EntryViewer(BaseForm pPrimaryWindow, DiskStream pDisk, Image pDefaultImage, ResourceManager pImageValue) : base(pPrimaryWindow)
		{
			// Must run first because every control field is null until InitializeComponent creates
			// it.
			InitializeComponent();

			// The designer lays out the four preview views side by side. Filling each one lets
			// whichever view is visible take the whole panel above the details list.
			textboxCodeObf.Dock = DockStyle.Fill;
			panelDibf.Dock = DockStyle.Fill;
			panel1.Dock = DockStyle.Fill;
			textToRFB.Dock = DockStyle.Fill;

			diskStream = pDisk;
			xImage = pDefaultImage;
			WindowUtils.ApplyRightToLeft(this, false);
			WindowUtils.ApplyTheme(listViewObf);
			WindowUtils.ScaleColumns(listViewObf, this);
			// Replaces the designer captions with translated strings.
			tabPageObf.Text = Localizer.Translate(StringTable.Ij());
			listViewObf.Columns[0].Text = Localizer.Translate(StringTable.IK());
			listViewObf.Columns[1].Text = Localizer.Translate(StringTable.Ik());
			scaleImageToolStripMenuItem.Text = Localizer.Translate(StringTable.IL());
			toolTipHex.SetToolTip(button2, Localizer.Translate(StringTable.Il()));
			toolTipHex.SetToolTip(button3, Localizer.Translate(StringTable.IM()));
			labelHexSkipKbyte.Text = Localizer.Translate(StringTable.Im());
			tabPageHex.Text = Localizer.Translate(StringTable.IN());
			// Gives the details list the owning window's image list, so the image key set on each
			// item in ApplyLoadedEntry can be drawn.
			listViewObf.SmallImageList = pPrimaryWindow.GetImageList();
			button2.Image = WindowUtils.LoadScaledIcon(StringTable.In(), 32, this, pImageValue);
			button3.Image = WindowUtils.LoadScaledIcon(StringTable.IO(), 32, this, pImageValue);

			WindowUtils.SetFontSize(textboxHex, 9f);

			numericHexKbyte.Minimum = 0;
			// The value is a zero-based sector index. For example, a disk of 1000 sectors allows 0
			// to 999.
			numericHexKbyte.Maximum = pDisk.SectorCount() - 1;
			// Stays hidden until WatchDrives is called.
			button1.Visible = false;
		}
		#endregion Constructors

		/// <summary>Stops all pending work and releases the resources.</summary>
		/// <returns>Result of the base class</returns>
		public override bool RemoveFromParent()
		{
			// Cancelling every token makes running workers skip their Invoke into this control.
			entryToken.Cancelled = true;
			textToken.Cancelled = true;
			hexToken.Cancelled = true;
			audioToken.Cancelled = true;
			StopSound();
			Utilities.DisposeQuietly(playSound);
			Utilities.DisposeQuietly(audioStream);
			diskStream = null;
			currentEntry = null;
			return base.RemoveFromParent();
		}

		/// <summary>
		/// Shows the button that reports the chosen sector.
		/// </summary>
		public void WatchDrives()
		{
			button1.Visible = true;
		}

		/// <summary>
		/// Loads the details and the preview of an entry.
		/// </summary>
		/// <param name="pSTD">Entry to show</param>
		public void LoadEntry(RecordBase pSTD)
		{
			// Cancels any earlier entry load and starts a worker that receives the new token as
			// its state.
			StopSound();
			ownerForm.Cursor = Cursors.AppStarting;
			entryToken.Cancelled = true;
			entryToken = new Utilities.ValueHolder() { Value = pSTD };
			new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(this.LoadEntryWorker)).Start(entryToken);
		}

		/// <summary>
		/// Fills the preview, details and first-sector buffer in one of three ways. A fragmented
		/// entry is rebuilt from its clusters. Any other entry with an Owner is read as a slice of
		/// the disk. An entry without an Owner is read through its Record sink and then passed to
		/// the first carver that recognises it. startPosition becomes the sector at which the entry
		/// begins.
		/// </summary>
		private void LoadEntryWorker(object state)
		{
			Utilities.ValueHolder token = (Utilities.ValueHolder)state;
			RecordBase entry = (RecordBase)token.Value;
			Image previewImage = null;
			string previewText = StringTable.CachedText15();
			ExtractStatus contentKind = ExtractStatus.None;
			long startPosition = 0L;
			MetadataSink entryDetails = new MetadataSink();
			byte[] buffer = new byte[DiskStream.DefaultSectorSize];
			Stream recordStream = null;
			try
			{
				// The disk stream is shared by the entry, text, hex and audio workers; each seek and
				// read pair must stay under this lock or another thread could move the position in
				// between.
				lock (diskStream)
				{
					if (token.Cancelled)
						return;
					if (entry.Owner != null)
					{
						// Integer division gives the sector. For example, Id 1048576 with 512-byte
						// sectors gives sector 2048.
						startPosition = entry.Id / diskStream.SectorSize();
						App.Forms.FragmentedFile fragmented = entry as App.Forms.FragmentedFile;
						if (fragmented != null)
						{
							using (MemoryStream fragments = new MemoryStream())
							{
								foreach (Core.Fragment fragment in fragmented.Fragments)
								{
									// Each fragment contributes exactly ClusterSize bytes from
									// Cluster * ClusterSize, appended in list order.
									diskStream.Seek(fragment.Cluster * fragmented.ClusterSize);
									diskStream.CopyTo(fragments, fragmented.ClusterSize);
								}
								// The first bytes are copied into buffer for the text fallback,
								// and the stream is rewound so the extractor starts at offset 0.
								fragments.Seek(0L, SeekOrigin.Begin);
								fragments.Read(buffer, 0, buffer.Length);
								fragments.Seek(0L, SeekOrigin.Begin);
								entry.Owner.carver.Extract(fragments, ref previewImage, ref previewText, ref contentKind, entryDetails, false);
							}
						}
						else
						{
							// When Owner.IsPreferred() is true the slice is FileSize bytes but never shorter
							// than the buffer, e.g. FileSize 100 with a 512-byte buffer gives 512.
							// Otherwise the slice runs from the entry to the end of the disk.
							long length = entry.Owner.IsPreferred() ? (entry.FileSize < buffer.Length ? buffer.Length : entry.FileSize) : diskStream.Length() - entry.Id;
							// The slice begins at the entry's byte offset, so the extractor sees
							// offset 0 as the entry's first byte.
							using (SliceStream slice = new SliceStream(diskStream, entry.Id, length))
							{
								slice.Read(buffer, 0, buffer.Length);
								slice.Seek(0L, SeekOrigin.Begin);
								entry.Owner.carver.Extract(slice, ref previewImage, ref previewText, ref contentKind, entryDetails, false);
							}
						}
					}
					else
					{
						Record record = entry as Record;
						if (record != null)
						{
							long recordOffset = record.Sink.GetFileOffset(record);
							startPosition = recordOffset / diskStream.SectorSize();
							recordStream = new MemoryStream();
							// The read is capped at 65536 bytes when Accepts(record) is true and at
							// 32000000 bytes otherwise.
							record.Sink.Extract(record, recordStream, (ulong)(record.Sink.Accepts(record) ? 65536 : 32000000));
							recordStream.Seek(0L, SeekOrigin.Begin);
							recordStream.Read(buffer, 0, buffer.Length);
							// The first carver in registry order whose Detect returns non-null for
							// the first buffer wins. If none matches, contentKind stays None and
							// ApplyLoadedEntry falls back to decoding buffer as text.
							Carver carver = null;
							foreach (Carver candidate in CarverRegistry.Carvers())
							{
								if (candidate.Detect(buffer, null, 0L) != null)
								{
									carver = candidate;
									break;
								}
							}
							if (carver != null)
							{
								recordStream.Seek(0L, SeekOrigin.Begin);
								carver.Extract(recordStream, ref previewImage, ref previewText, ref contentKind, entryDetails, false);
							}
						}
					}
				}
			}
			catch (Exception eX)
			{
				// A failure is only logged. The UI is still updated with whatever values were
				// filled before it.
				Utilities.WriteLog(StringTable.Io() + eX.Message);
			}
			finally
			{
				Utilities.DisposeQuietly(recordStream);
			}
			// Checked again after the slow work, so a newer LoadEntry call keeps its result over
			// this one.
			if (token.Cancelled)
				return;
			// Invoke blocks this worker until the UI thread has applied the values.
			this.Invoke(new MethodInvoker(() => ApplyLoadedEntry(entry, startPosition, entryDetails, contentKind, previewImage, previewText, buffer)));
		}

		/// <summary>
		/// Runs on the UI thread. It fills the details list and shows exactly one of the four
		/// preview views.
		/// </summary>
		private void ApplyLoadedEntry(RecordBase entry, long startPosition, MetadataSink entryDetails, ExtractStatus contentKind, Image previewImage, string previewText, byte[] buffer)
		{
			try
			{
				currentEntry = entry;
				// Setting Value raises ValueChanged, which re-reads the hex view only when the hex
				// tab is selected. A value outside Minimum and Maximum throws, which the catch
				// below logs.
				numericHexKbyte.Value = startPosition;
				listViewObf.BeginUpdate();
				listViewObf.Items.Clear();
				// Paired with UnlockWindowUpdate in the finally block, so redraw resumes even
				// after an exception.
				WindowUtils.LockControlUpdate(this);
				foreach (MetadataSink.ReportEntry detail in entryDetails.Entries())
				{
					ListViewItem item = listViewObf.Items.Add(detail.Key());
					item.SubItems.Add(detail.Value());
					item.ImageKey = StringTable.wS();
				}
				// With no extractor result and no image, the first sector is decoded as text. It
				// counts as Text only when longer than 8 characters and free of the
				// StringTable.ws() string. For example, a 5-character result stays None and shows
				// the image panel.
				if (contentKind == ExtractStatus.None && previewImage == null)
				{
					previewText = DecodeText(buffer, 0, buffer.Length);
					if (previewText.Length > 8 && !previewText.Contains(StringTable.ws()))
						contentKind = ExtractStatus.Text;
				}
				// Text shows the text box, RichText the rich box, Other the audio buttons, and
				// every other kind the image panel.
				if (contentKind == ExtractStatus.Text)
				{
					panelDibf.Visible = false;
					panel1.Visible = false;
					textToRFB.Visible = false;
					textboxCodeObf.Visible = true;
				}
				else if (contentKind == ExtractStatus.RichText)
				{
					panelDibf.Visible = false;
					textboxCodeObf.Visible = false;
					panel1.Visible = false;
					textToRFB.Visible = true;
					try
					{
						// Assigning text that is not valid RTF throws. The error is logged and the
						// rich box keeps its previous content.
						textToRFB.Rtf = previewText;
					}
					catch (Exception eX)
					{
						Utilities.WriteLog(StringTable.wT() + eX.Message);
					}
				}
				else if (contentKind == ExtractStatus.Other)
				{
					panelDibf.Visible = false;
					textboxCodeObf.Visible = false;
					textToRFB.Visible = false;
					panel1.Visible = true;
				}
				else
				{
					textboxCodeObf.Visible = false;
					panel1.Visible = false;
					textToRFB.Visible = false;
					panelDibf.Visible = true;
				}
				if (previewImage != null)
				{
					try
					{
						pictureBoxDibf.Image = previewImage;
					}
					catch (Exception eX)
					{
						Utilities.WriteLog(StringTable.wt() + eX.Message);
						pictureBoxDibf.Image = xImage;
					}
				}
				else
				{
					pictureBoxDibf.Image = xImage;
				}
				// Sizing the box to the image first lets pictureBoxDibf_Resize choose between zoom
				// and centring.
				pictureBoxDibf.Width = pictureBoxDibf.Image.Width;
				pictureBoxDibf.Height = pictureBoxDibf.Image.Height;
				this.pictureBoxDibf_Resize(null, null);
				// Set even when the text box is hidden, so its content always matches the last
				// loaded entry.
				textboxCodeObf.Text = previewText;
			}
			catch (Exception eX)
			{
				Utilities.WriteLog(StringTable.wT() + eX.Message);
			}
			finally
			{
				listViewObf.EndUpdate();
				WindowUtils.UnlockWindowUpdate();
				ownerForm.Cursor = Cursors.Default;
			}
		}

		/// <summary>
		/// Shows the start of an entry as text.
		/// </summary>
		/// <param name="pSTD">Entry to show</param>
		public void LoadText(RecordBase pSTD)
		{
			// Unlike LoadEntry, this sets this control's cursor rather than the owner form's.
			StopSound();
			Cursor = Cursors.AppStarting;
			textToken.Cancelled = true;
			textToken = new Utilities.ValueHolder() { Value = pSTD };
			new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(this.LoadTextWorker)).Start(textToken);
		}

		/// <summary>
		/// Reads one DefaultSectorSize block starting at entry.Id and decodes it outside the lock.
		/// </summary>
		public void LoadTextWorker(object state)
		{
			Utilities.ValueHolder token = (Utilities.ValueHolder)state;
			RecordBase entry = (RecordBase)token.Value;
			byte[] buffer = new byte[DiskStream.DefaultSectorSize];
			string text = StringTable.CachedText15();
			try
			{
				lock (diskStream)
				{
					if (token.Cancelled)
						return;
					diskStream.Seek(entry.Id);
					diskStream.Read(buffer, 0, buffer.Length);
				}
				text = DecodeText(buffer, 0, buffer.Length);
			}
			catch (Exception eX)
			{
				Utilities.WriteLog(StringTable.Io() + eX.Message);
			}
			if (token.Cancelled)
				return;
			this.Invoke(new MethodInvoker(() => ApplyDecodedText(entry, text)));
		}

		/// <summary>
		/// Shows the text view, resets the image to the default and empties the details list.
		/// currentEntry is left unchanged.
		/// </summary>
		private void ApplyDecodedText(RecordBase entry, string text)
		{
			listViewObf.BeginUpdate();
			listViewObf.Items.Clear();
			WindowUtils.LockControlUpdate(this);
			try
			{
				// Same Value rule as in ApplyLoadedEntry: it may trigger a hex reload and throws
				// if out of range.
				numericHexKbyte.Value = entry.Id / diskStream.SectorSize();
				panelDibf.Visible = false;
				panel1.Visible = false;
				textToRFB.Visible = false;
				textboxCodeObf.Visible = true;
				pictureBoxDibf.Image = xImage;
				pictureBoxDibf.Width = pictureBoxDibf.Image.Width;
				pictureBoxDibf.Height = pictureBoxDibf.Image.Height;
				this.pictureBoxDibf_Resize(null, null);
				textboxCodeObf.Text = text;
			}
			catch (Exception eX)
			{
				Utilities.WriteLog(StringTable.wT() + eX.Message);
			}
			finally
			{
				listViewObf.EndUpdate();
				WindowUtils.UnlockWindowUpdate();
				Cursor = Cursors.Default;
			}
		}

		/// <summary>Decodes text by its byte order mark, otherwise keeps the printable strings.</summary>
		private string DecodeText(byte[] data, int offset, int count)
		{
			// Byte order marks are tested only when more than 3 bytes are given. For example, FF
			// FE 41 00 is read as little-endian UTF-16 from the third byte onward. If no mark
			// matches, or decoding yields length 0, printable strings are extracted instead.
			string text = StringTable.CachedText15();
			if (count > 3)
			{
				if (data[offset] == 0xFF && data[offset + 1] == 0xFE)
				{
					text = Encoding.Unicode.GetString(data, offset + 2, count - 2);
				}
				else if (data[offset] == 0xFE && data[offset + 1] == 0xFF)
				{
					text = Encoding.BigEndianUnicode.GetString(data, offset + 2, count - 2);
				}
				else if (data[offset] == 0xEF && data[offset + 1] == 0xBB && data[offset + 2] == 0xBF)
				{
					text = Encoding.UTF8.GetString(data, offset + 3, count - 3);
				}
				else if (data[offset] == 0x2B && data[offset + 1] == 0x2F && data[offset + 2] == 0x76)
				{
					text = Encoding.UTF7.GetString(data, offset + 3, count - 3);
				}
			}
			if (text.Length == 0)
			{
				// Callers here pass offset 0 and the full buffer, so this covers the whole buffer.
				text = Utilities.ExtractPrintableStrings(data, offset, data.Length);
			}
			// One substring is replaced by another only when the second does not already appear in
			// the text.
			if (text.Contains(StringTable.CachedText352()) && !text.Contains(StringTable.CachedText351()))
			{
				text = text.Replace(StringTable.CachedText352(), StringTable.CachedText168());
			}
			return text;
		}

		/// <summary>
		/// Moves the hex view to the sector holding a byte position.
		/// </summary>
		/// <param name="pSTD">Byte position</param>
		public void SetPosition(long pSTD)
		{
			// Integer division to a sector. For example, byte 5000 with 512-byte sectors gives
			// sector 9. This raises ValueChanged.
			numericHexKbyte.Value = pSTD / diskStream.SectorSize();
		}

		/// <summary>Fits a large image into the window.</summary>
		private void pictureBoxDibf_Resize(object sender, EventArgs e)
		{
			if (pictureBoxDibf.Image == null)
			{
				return;
			}
			// Only applies while scaling is on. In full-size mode the AutoSize mode set by the
			// menu stays.
			if (boImageScale)
			{
				// Zoom shrinks an image larger than the box in either dimension. Smaller images
				// are centred at their natural size.
				if (pictureBoxDibf.Image.Width > pictureBoxDibf.Width || pictureBoxDibf.Image.Height > pictureBoxDibf.Height)
				{
					pictureBoxDibf.SizeMode = PictureBoxSizeMode.Zoom;
					return;
				}
				pictureBoxDibf.SizeMode = PictureBoxSizeMode.CenterImage;
			}
		}

		/// <summary>Toggles the image between fitting the window or full size.</summary>
		private void scaleImageToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// Fit mode docks the box to fill the panel. Full-size mode undocks it and lets
			// AutoSize grow it so the panel can scroll.
			boImageScale = !boImageScale;
			if (boImageScale)
			{
				pictureBoxDibf.Dock = DockStyle.Fill;
				pictureBoxDibf.SizeMode = PictureBoxSizeMode.CenterImage;
				pictureBoxDibf.Width = panelDibf.Width;
				pictureBoxDibf.Height = panelDibf.Height;
			}
			else
			{
				pictureBoxDibf.Dock = DockStyle.None;
				pictureBoxDibf.SizeMode = PictureBoxSizeMode.AutoSize;
				if (pictureBoxDibf.Image == null)
				{
					// With no image, AutoSize has nothing to measure, so a small fixed size is set
					// instead.
					pictureBoxDibf.Width = 10;
					pictureBoxDibf.Height = 10;
				}
			}
			this.pictureBoxDibf_Resize(null, null);
		}

		/// <summary>Handles the context menu popping for the image tool strip</summary>
		private void contextMenuStripImage_Opening(object sender, CancelEventArgs e)
		{
			// Shows the current scaling state as a check mark.
			scaleImageToolStripMenuItem.Checked = boImageScale;
		}

		/// <summary>Loads the current entry as audio and plays it.</summary>
		private void button2_Click(object sender, EventArgs e)
		{
			// Cancels any earlier audio load. The player and its LoadCompleted handler are created
			// only once. The previous audio stream is disposed and replaced before the worker
			// starts writing.
			Cursor = Cursors.WaitCursor;
			audioToken.Cancelled = true;
			try
			{
				if (playSound == null)
				{
					playSound = new SoundPlayer();
					playSound.LoadCompleted += new AsyncCompletedEventHandler(this.playSound_LoadCompleted);
				}
				else
				{
					playSound.Stop();
				}
				if (audioStream != null)
					Utilities.DisposeQuietly(audioStream);
				audioStream = new MemoryStream();
			}
			catch (Exception eX)
			{
				Utilities.WriteLog(eX.Message);
			}
			audioToken = new Utilities.ValueHolder() { Value = currentEntry };
			new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(this.LoadAudioWorker)).Start(audioToken);
		}

		/// <summary>
		/// Writes at most 16777216 bytes into the audioStream field created by button2_Click. An
		/// entry with an Owner copies min(FileSize, cap) bytes from the disk. A Record is extracted
		/// through its sink with the same cap.
		/// </summary>
		private void LoadAudioWorker(object state)
		{
			RecordBase entry = (RecordBase)((Utilities.ValueHolder)state).Value;
			try
			{
				uint maxAudioBytes = 16777216;
				// The disk stream is shared with the entry, text and hex workers.
				lock (diskStream)
				{
					if (entry.Owner != null)
					{
						Carver.WriteRange(diskStream, entry, audioStream, Math.Min(entry.FileSize, maxAudioBytes));
					}
					else
					{
						Record record = entry as Record;
						if (record != null)
						{
							record.Sink.Extract(record, audioStream, maxAudioBytes);
						}
					}
				}
			}
			catch (Exception pException)
			{
				Utilities.WriteLog(StringTable.IP() + pException.Message);
			}
			// Cancellation is checked only after the copy finishes, so a superseded worker still
			// reads but does not start playback.
			if (((Utilities.ValueHolder)state).Cancelled)
				return;
			this.Invoke(new MethodInvoker(this.PlayLoadedAudio));
		}

		/// <summary>
		/// Fires after LoadAsync finishes. Playback errors are ignored.
		/// </summary>
		private void playSound_LoadCompleted(object sender, AsyncCompletedEventArgs e)
		{
			try
			{
				playSound.Play();
			}
			catch
			{
			}
		}

		/// <summary>
		/// Errors from stopping are ignored, so callers can use this before loading without extra
		/// checks.
		/// </summary>
		private void StopSound()
		{
			try
			{
				if (playSound != null)
				{
					playSound.Stop();
				}
			}
			catch
			{
			}
		}

		private void button3_Click(object sender, EventArgs e)
		{
			StopSound();
		}

		/// <summary>
		/// Reloads the hex view when the tab changes. A sector chosen while another tab was showing
		/// is read once the hex tab opens.
		/// </summary>
		private void tabControl1_SelectedIndexChanged(object sender, EventArgs e)
		{
			this.numericHexKbyte_ValueChanged(null, null);
		}

		/// <summary>Reads the chosen sector for the hex view.</summary>
		private void numericHexKbyte_ValueChanged(object sender, EventArgs e)
		{
			// Reading is skipped while the hex tab is hidden, so each reload costs a disk read
			// only when visible.
			if (tabControl1.SelectedTab != tabPageHex)
			{
				return;
			}
			hexToken.Cancelled = true;
			// The token carries the control's decimal value.
			hexToken = new Utilities.ValueHolder() { Value = numericHexKbyte.Value };
			new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(this.HexDumpWorker)).Start(hexToken);
		}

		public void HexDumpWorker(object state)
		{
			Utilities.ValueHolder token = (Utilities.ValueHolder)state;
			// The boxed value is a decimal, so it must be unboxed as decimal before converting to
			// long.
			long sector = (long)(decimal)token.Value;
			string text = StringTable.CachedText15();
			try
			{
				// The buffer is at least DefaultSectorSize bytes. With smaller sectors it spans
				// several sectors from the chosen one, and with larger sectors it holds exactly
				// one.
				byte[] buffer = new byte[diskStream.SectorSize() < DiskStream.DefaultSectorSize ? DiskStream.DefaultSectorSize : diskStream.SectorSize()];
				lock (diskStream)
				{
					if (token.Cancelled)
						return;
					diskStream.Seek(sector * diskStream.SectorSize());
					diskStream.Read(buffer, 0, buffer.Length);
				}
				text = FormatHexDump(buffer);
			}
			catch (Exception eX)
			{
				Utilities.WriteLog(StringTable.Ip() + eX.Message);
			}
			if (token.Cancelled)
				return;
			this.Invoke(new MethodInvoker(() => ApplyHexText(text)));
		}

		private void ApplyHexText(string text)
		{
			try
			{
				textboxHex.Text = text;
			}
			catch (Exception eX)
			{
				Utilities.WriteLog(StringTable.Ip() + eX.Message);
			}
		}

		/// <summary>Formats the bytes as rows of 16 with their characters.</summary>
		private string FormatHexDump(byte[] data)
		{
			// Emits data.Length / 16 rows, so 512 bytes give 32 rows and any trailing partial row
			// is dropped. Each row shows the offset, 16 hex bytes and their characters in the
			// current encoding.
			StringBuilder builder = new StringBuilder(32768);
			string line;
			byte[] chars = new byte[16];
			int rows = data.Length / 16;
			int position = 0;
			for (int row = 0; row < rows; row++)
			{
				// The offset is relative to the start of the buffer, not to the disk.
				line = position.ToString(StringTable.IQ()) + StringTable.Iq();
				for (int column = 0; column < 16; column++)
				{
					line = line + data[position].ToString(StringTable.dY()) + StringTable.CachedText89();
					chars[column] = data[position];
					// In Ebcdic mode bytes below 64 become 75. In every other mode bytes below 32
					// become 46, so the character column keeps one character per byte.
					if (encodingMode == TextEncodingMode.Ebcdic && chars[column] < 64)
					{
						chars[column] = 75;
					}
					else if (chars[column] < 32)
					{
						chars[column] = 46;
					}
					position++;
				}
				string decoded = StringTable.CachedText15();
				if (encodingMode == TextEncodingMode.Ascii)
				{
					decoded = Encoding.ASCII.GetString(chars);
				}
				else if (encodingMode == TextEncodingMode.Ansi)
				{
					// Code page 1252.
					decoded = Encoding.GetEncoding(1252).GetString(chars);
				}
				else if (encodingMode == TextEncodingMode.Oem)
				{
					decoded = Encoding.GetEncoding(StringTable.IR()).GetString(chars);
				}
				else if (encodingMode == TextEncodingMode.Ebcdic)
				{
					decoded = Encoding.GetEncoding(StringTable.Ir()).GetString(chars);
				}
				builder.Append(line);
				builder.Append(StringTable.IS());
				builder.Append(decoded);
				builder.Append(StringTable.CachedText168());
			}
			return builder.ToString();
		}

		/// <summary>
		/// Reports the current sector to every added handler. Nothing happens if none are added.
		/// </summary>
		private void button1_Click(object sender, EventArgs e)
		{
			EventSkipKbyte?.Invoke((long)numericHexKbyte.Value);
		}

		/// <summary>Marks the character set in use.</summary>
		private void contextMenuStrip1_Opening(object sender, CancelEventArgs e)
		{
			// All four items are cleared first, so exactly one, the current mode's, ends up
			// checked.
			asciiToolStripMenuItem.Checked = false;
			iSO88591ASCIIExtendedToolStripMenuItem.Checked = false;
			asciiIBM866ToolStripMenuItem.Checked = false;
			asciiIBM437ToolStripMenuItem.Checked = false;
			if (encodingMode == TextEncodingMode.Ascii)
			{
				asciiToolStripMenuItem.Checked = true;
				return;
			}
			if (encodingMode == TextEncodingMode.Ansi)
			{
				iSO88591ASCIIExtendedToolStripMenuItem.Checked = true;
				return;
			}
			if (encodingMode == TextEncodingMode.Oem)
			{
				asciiIBM866ToolStripMenuItem.Checked = true;
				return;
			}
			if (encodingMode == TextEncodingMode.Ebcdic)
			{
				asciiIBM437ToolStripMenuItem.Checked = true;
			}
		}

		/// <summary>Switches the character set of the hex view.</summary>
		private void charsetToolStripMenuItem_Click(object sender, EventArgs e)
		{
			if (sender == asciiToolStripMenuItem)
				encodingMode = TextEncodingMode.Ascii;
			else if (sender == iSO88591ASCIIExtendedToolStripMenuItem)
				encodingMode = TextEncodingMode.Ansi;
			else if (sender == asciiIBM866ToolStripMenuItem)
				encodingMode = TextEncodingMode.Oem;
			else if (sender == asciiIBM437ToolStripMenuItem)
				encodingMode = TextEncodingMode.Ebcdic;
			// Redraws the hex view in the new encoding, which again happens only if the hex tab is
			// selected.
			this.numericHexKbyte_ValueChanged(null, null);
		}

		protected override void Dispose(bool disposing)
		{
			// Disposes the designer container, which owns the context menus and tooltip.
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary>Required method for Designer support - do not modify
		/// the contents of this method with the code editor.</summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			tabControl1 = new System.Windows.Forms.TabControl();
			tabPageObf = new System.Windows.Forms.TabPage();
			panelObf = new System.Windows.Forms.Panel();
			textToRFB = new System.Windows.Forms.RichTextBox();
			panelDibf = new System.Windows.Forms.Panel();
			contextMenuStripImage = new System.Windows.Forms.ContextMenuStrip(components);
			scaleImageToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			pictureBoxDibf = new Core.SafePictureBox();
			panel1 = new System.Windows.Forms.Panel();
			button3 = new System.Windows.Forms.Button();
			button2 = new System.Windows.Forms.Button();
			textboxCodeObf = new System.Windows.Forms.TextBox();
			splitterObf = new System.Windows.Forms.Splitter();
			listViewObf = new DiscListView();
			columnId = new System.Windows.Forms.ColumnHeader();
			columnValue = new System.Windows.Forms.ColumnHeader();
			tabPageHex = new System.Windows.Forms.TabPage();
			button1 = new System.Windows.Forms.Button();
			labelHexSkipKbyte = new System.Windows.Forms.Label();
			numericHexKbyte = new System.Windows.Forms.NumericUpDown();
			contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(components);
			setCharsets = new System.Windows.Forms.ToolStripMenuItem();
			asciiToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			iSO88591ASCIIExtendedToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			asciiIBM866ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			asciiIBM437ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			toolTipHex = new System.Windows.Forms.ToolTip(components);
			panel2 = new System.Windows.Forms.Panel();
			textboxHex = new System.Windows.Forms.TextBox();
			tabControl1.SuspendLayout();
			tabPageObf.SuspendLayout();
			panelObf.SuspendLayout();
			panelDibf.SuspendLayout();
			contextMenuStripImage.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)pictureBoxDibf).BeginInit();
			panel1.SuspendLayout();
			tabPageHex.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)numericHexKbyte).BeginInit();
			contextMenuStrip1.SuspendLayout();
			panel2.SuspendLayout();
			SuspendLayout();
			// tabControl1
			tabControl1.Controls.Add(tabPageObf);
			tabControl1.Controls.Add(tabPageHex);
			tabControl1.Dock = System.Windows.Forms.DockStyle.Fill;
			tabControl1.Location = new System.Drawing.Point(0, 0);
			tabControl1.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
			tabControl1.Name = "tabControl1";
			tabControl1.SelectedIndex = 0;
			tabControl1.Size = new System.Drawing.Size(738, 567);
			tabControl1.TabIndex = 10;
			tabControl1.SelectedIndexChanged += new System.EventHandler(this.tabControl1_SelectedIndexChanged);
			// tabPageObf
			tabPageObf.Controls.Add(panelObf);
			tabPageObf.Location = new System.Drawing.Point(4, 24);
			tabPageObf.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
			tabPageObf.Name = "tabPageObf";
			tabPageObf.Padding = new System.Windows.Forms.Padding(4, 3, 4, 3);
			tabPageObf.Size = new System.Drawing.Size(730, 539);
			tabPageObf.TabIndex = 0;
			tabPageObf.Text = "Toolkit";
			tabPageObf.UseVisualStyleBackColor = true;
			// panelObf
			panelObf.AutoScroll = true;
			panelObf.BackColor = System.Drawing.Color.Transparent;
			panelObf.Controls.Add(textToRFB);
			panelObf.Controls.Add(panelDibf);
			panelObf.Controls.Add(panel1);
			panelObf.Controls.Add(textboxCodeObf);
			panelObf.Controls.Add(splitterObf);
			panelObf.Controls.Add(listViewObf);
			panelObf.Dock = System.Windows.Forms.DockStyle.Fill;
			panelObf.Location = new System.Drawing.Point(4, 3);
			panelObf.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
			panelObf.Name = StringTable.IU();
			panelObf.Size = new System.Drawing.Size(722, 533);
			panelObf.TabIndex = 5;
			// textToRFB
			textToRFB.BackColor = System.Drawing.SystemColors.Control;
			textToRFB.BorderStyle = System.Windows.Forms.BorderStyle.None;
			textToRFB.Location = new System.Drawing.Point(433, 35);
			textToRFB.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
			textToRFB.Name = "textToRFB";
			textToRFB.ReadOnly = true;
			textToRFB.Size = new System.Drawing.Size(107, 186);
			textToRFB.TabIndex = 11;
			textToRFB.Text = "";
			textToRFB.Visible = false;
			// panelDibf
			panelDibf.AutoScroll = true;
			panelDibf.ContextMenuStrip = contextMenuStripImage;
			panelDibf.Controls.Add(pictureBoxDibf);
			panelDibf.Location = new System.Drawing.Point(154, 35);
			panelDibf.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
			panelDibf.Name = "panelDibf";
			panelDibf.Size = new System.Drawing.Size(92, 186);
			panelDibf.TabIndex = 7;
			// contextMenuStripImage
			contextMenuStripImage.ImageScalingSize = new System.Drawing.Size(24, 24);
			contextMenuStripImage.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { scaleImageToolStripMenuItem });
			contextMenuStripImage.Name = "contextMenuStripImage";
			contextMenuStripImage.Size = new System.Drawing.Size(183, 26);
			contextMenuStripImage.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStripImage_Opening);
			// scaleImageToolStripMenuItem
			scaleImageToolStripMenuItem.Name = "scaleImageToolStripMenuItem";
			scaleImageToolStripMenuItem.Size = new System.Drawing.Size(182, 22);
			scaleImageToolStripMenuItem.Text = "SHA-512";
			scaleImageToolStripMenuItem.Click += new System.EventHandler(this.scaleImageToolStripMenuItem_Click);
			// pictureBoxDibf
			pictureBoxDibf.Dock = System.Windows.Forms.DockStyle.Fill;
			pictureBoxDibf.ErrorImage = null;
			pictureBoxDibf.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			pictureBoxDibf.InitialImage = null;
			pictureBoxDibf.Location = new System.Drawing.Point(0, 0);
			pictureBoxDibf.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
			pictureBoxDibf.Name = "pictureBoxDibf";
			pictureBoxDibf.Size = new System.Drawing.Size(92, 186);
			pictureBoxDibf.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
			pictureBoxDibf.TabIndex = 0;
			pictureBoxDibf.TabStop = false;
			pictureBoxDibf.WaitOnLoad = true;
			pictureBoxDibf.Resize += new System.EventHandler(this.pictureBoxDibf_Resize);
			// panel1
			panel1.Controls.Add(button3);
			panel1.Controls.Add(button2);
			panel1.Location = new System.Drawing.Point(272, 35);
			panel1.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
			panel1.Name = "panel1";
			panel1.Size = new System.Drawing.Size(138, 186);
			panel1.TabIndex = 10;
			panel1.Visible = false;
			// button3
			button3.Anchor = System.Windows.Forms.AnchorStyles.None;
			button3.Location = new System.Drawing.Point(72, 65);
			button3.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
			button3.Name = "button3";
			button3.Size = new System.Drawing.Size(56, 55);
			button3.TabIndex = 1;
			toolTipHex.SetToolTip(button3, "Menyimpan ke file");
			button3.UseVisualStyleBackColor = true;
			button3.Click += new System.EventHandler(this.button3_Click);
			// button2
			button2.Anchor = System.Windows.Forms.AnchorStyles.None;
			button2.Location = new System.Drawing.Point(9, 65);
			button2.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
			button2.Name = "button2";
			button2.Size = new System.Drawing.Size(56, 55);
			button2.TabIndex = 0;
			toolTipHex.SetToolTip(button2, "Chek & Size");
			button2.UseVisualStyleBackColor = true;
			button2.Click += new System.EventHandler(this.button2_Click);
			// textboxCodeObf
			textboxCodeObf.BackColor = System.Drawing.SystemColors.Control;
			textboxCodeObf.Location = new System.Drawing.Point(22, 35);
			textboxCodeObf.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
			textboxCodeObf.Multiline = true;
			textboxCodeObf.Name = "textboxCodeObf";
			textboxCodeObf.ReadOnly = true;
			textboxCodeObf.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			textboxCodeObf.Size = new System.Drawing.Size(100, 185);
			textboxCodeObf.TabIndex = 9;
			textboxCodeObf.Visible = false;
			textboxCodeObf.WordWrap = false;
			// splitterObf
			splitterObf.Dock = System.Windows.Forms.DockStyle.Bottom;
			splitterObf.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			splitterObf.Location = new System.Drawing.Point(0, 390);
			splitterObf.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
			splitterObf.Name = "splitterObf";
			splitterObf.Size = new System.Drawing.Size(722, 5);
			splitterObf.TabIndex = 6;
			splitterObf.TabStop = false;
			// listViewObf
			listViewObf.AllowColumnReorder = true;
			listViewObf.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] { columnId, columnValue });
			listViewObf.Dock = System.Windows.Forms.DockStyle.Bottom;
			listViewObf.HideSelection = false;
			listViewObf.Location = new System.Drawing.Point(0, 395);
			listViewObf.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
			listViewObf.Name = "listViewObf";
			listViewObf.Size = new System.Drawing.Size(722, 138);
			listViewObf.TabIndex = 5;
			listViewObf.UseCompatibleStateImageBehavior = false;
			listViewObf.View = System.Windows.Forms.View.Details;
			// columnId
			columnId.Text = "MD-5";
			columnId.Width = 200;
			// columnValue
			columnValue.Text = "CRC-b";
			columnValue.Width = 200;
			// tabPageHex
			tabPageHex.Controls.Add(textboxHex);
			tabPageHex.Controls.Add(panel2);
			tabPageHex.Location = new System.Drawing.Point(4, 24);
			tabPageHex.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
			tabPageHex.Name = "tabPageHex";
			tabPageHex.Padding = new System.Windows.Forms.Padding(4, 3, 4, 3);
			tabPageHex.Size = new System.Drawing.Size(730, 539);
			tabPageHex.TabIndex = 4;
			tabPageHex.Text = "Hex";
			tabPageHex.UseVisualStyleBackColor = true;
			// button1
			button1.Location = new System.Drawing.Point(288, 5);
			button1.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
			button1.Name = "button1";
			button1.Size = new System.Drawing.Size(220, 30);
			button1.TabIndex = 5;
			button1.Text = "Mulai Scanf";
			button1.UseVisualStyleBackColor = true;
			button1.Click += new System.EventHandler(this.button1_Click);
			// labelHexSkipKbyte
			labelHexSkipKbyte.AutoSize = true;
			labelHexSkipKbyte.Location = new System.Drawing.Point(71, 11);
			labelHexSkipKbyte.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
			labelHexSkipKbyte.Name = "labelHexSkipKbyte";
			labelHexSkipKbyte.Size = new System.Drawing.Size(43, 15);
			labelHexSkipKbyte.TabIndex = 4;
			labelHexSkipKbyte.Text = "Kbyte:";
			labelHexSkipKbyte.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// numericHexKbyte
			numericHexKbyte.Location = new System.Drawing.Point(122, 9);
			numericHexKbyte.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
			numericHexKbyte.Name = "numericHexKbyte";
			numericHexKbyte.Size = new System.Drawing.Size(158, 23);
			numericHexKbyte.TabIndex = 3;
			numericHexKbyte.ValueChanged += new System.EventHandler(this.numericHexKbyte_ValueChanged);
			// contextMenuStrip1
			contextMenuStrip1.ImageScalingSize = new System.Drawing.Size(24, 24);
			contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { setCharsets });
			contextMenuStrip1.Name = "contextMenu";
			contextMenuStrip1.Size = new System.Drawing.Size(125, 26);
			contextMenuStrip1.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip1_Opening);
			// setCharsets
			setCharsets.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] { asciiToolStripMenuItem, iSO88591ASCIIExtendedToolStripMenuItem, asciiIBM866ToolStripMenuItem, asciiIBM437ToolStripMenuItem });
			setCharsets.Name = "setCharsets";
			setCharsets.Size = new System.Drawing.Size(124, 22);
			setCharsets.Text = "GUI";
			// asciiToolStripMenuItem
			asciiToolStripMenuItem.Name = "asciiToolStripMenuItem";
			asciiToolStripMenuItem.Size = new System.Drawing.Size(160, 22);
			asciiToolStripMenuItem.Text = "ASCII";
			asciiToolStripMenuItem.Click += new System.EventHandler(this.charsetToolStripMenuItem_Click);
			// iSO88591ASCIIExtendedToolStripMenuItem
			iSO88591ASCIIExtendedToolStripMenuItem.Name = "iSO88591ASCIIExtendedToolStripMenuItem";
			iSO88591ASCIIExtendedToolStripMenuItem.Size = new System.Drawing.Size(160, 22);
			iSO88591ASCIIExtendedToolStripMenuItem.Text = "ISO-8859-1 (ASCII Extended)";
			iSO88591ASCIIExtendedToolStripMenuItem.Click += new System.EventHandler(this.charsetToolStripMenuItem_Click);
			// asciiIBM866ToolStripMenuItem
			asciiIBM866ToolStripMenuItem.Name = "asciiIBM866ToolStripMenuItem";
			asciiIBM866ToolStripMenuItem.Size = new System.Drawing.Size(160, 22);
			asciiIBM866ToolStripMenuItem.Text = "ASCII (IBM866)";
			asciiIBM866ToolStripMenuItem.Click += new System.EventHandler(this.charsetToolStripMenuItem_Click);
			// asciiIBM437ToolStripMenuItem
			asciiIBM437ToolStripMenuItem.Name = "asciiIBM437ToolStripMenuItem";
			asciiIBM437ToolStripMenuItem.Size = new System.Drawing.Size(160, 22);
			asciiIBM437ToolStripMenuItem.Text = "ASCII (IBM437)";
			asciiIBM437ToolStripMenuItem.Click += new System.EventHandler(this.charsetToolStripMenuItem_Click);
			// toolTipHex
			toolTipHex.IsBalloon = true;
			// panel2
			panel2.Controls.Add(button1);
			panel2.Controls.Add(numericHexKbyte);
			panel2.Controls.Add(labelHexSkipKbyte);
			panel2.Dock = System.Windows.Forms.DockStyle.Top;
			panel2.Location = new System.Drawing.Point(4, 3);
			panel2.Name = "panel2";
			panel2.Size = new System.Drawing.Size(722, 42);
			panel2.TabIndex = 6;
			// textboxHex
			textboxHex.BackColor = System.Drawing.SystemColors.Window;
			textboxHex.ContextMenuStrip = contextMenuStrip1;
			textboxHex.Dock = System.Windows.Forms.DockStyle.Fill;
			textboxHex.Location = new System.Drawing.Point(4, 45);
			textboxHex.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
			textboxHex.Multiline = true;
			textboxHex.Name = "textboxHex";
			textboxHex.ReadOnly = true;
			textboxHex.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			textboxHex.Size = new System.Drawing.Size(722, 491);
			textboxHex.TabIndex = 7;
			textboxHex.WordWrap = false;
			// DiskBrowser
			AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			Controls.Add(tabControl1);
			Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
			Name = "DiskBrowser";
			Size = new System.Drawing.Size(738, 567);
			tabControl1.ResumeLayout(false);
			tabPageObf.ResumeLayout(false);
			panelObf.ResumeLayout(false);
			panelObf.PerformLayout();
			panelDibf.ResumeLayout(false);
			contextMenuStripImage.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)pictureBoxDibf).EndInit();
			panel1.ResumeLayout(false);
			tabPageHex.ResumeLayout(false);
			tabPageHex.PerformLayout();
			((System.ComponentModel.ISupportInitialize)numericHexKbyte).EndInit();
			contextMenuStrip1.ResumeLayout(false);
			panel2.ResumeLayout(false);
			panel2.PerformLayout();
			ResumeLayout(false);
		}
		#endregion Component Designer generated code

		/// <summary>Plays the loaded audio stream.</summary>
		private void PlayLoadedAudio()
		{
			// Runs on the UI thread after LoadAudioWorker. The worker leaves the stream at its
			// end, so it is rewound before LoadAsync. LoadCompleted then starts playback, and the
			// finally block restores the cursor even if this fails.
			try
			{
				audioStream.Seek(0L, SeekOrigin.Begin);
				playSound.Stream = audioStream;
				playSound.LoadAsync();
			}
			finally
			{
				Cursor = Cursors.Default;
			}
		}
	}
}
