/*
 * Runs a batch download of ROM files and manuals on a background thread and shows a log of each
 * item in a window. The caller passes two parallel lists: the platform element at index i gives
 * the device id for the title element at index i, whose Download and Manual children describe what
 * to fetch. The worker walks the titles in order, skips files already on disk, can verify MD5, and
 * adds DownloadItem rows to a log that TitleList refreshes. The shared status field lets the
 * Download and Cancel buttons pause, resume or stop the worker between titles. The copy command
 * turns the log into clipboard text in chronological order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml;
using Pantheon.Emulators;
using Pantheon.Utils;
using static System.Windows.Clipboard;

namespace Pantheon
{
    public partial class DownloadDialog : Window
    {
        /// <summary>
        /// States of one run: READY before a start or after a stop or an error, WORKING while the
        /// worker runs, PAUSED while the worker waits in its sleep loop, and FINSIHED after the
        /// last title. Once FINSIHED is reached, Download clicks do nothing.
        /// </summary>
        public enum Status { READY, WORKING, PAUSED, FINSIHED }

        /// <summary>
        /// Signature used to queue Update onto the UI thread from the worker through
        /// Dispatcher.BeginInvoke.
        /// </summary>
        public delegate void UpdateDelegate();

        /// <summary>
        /// Parallel to titleElems: the entry at the same index gives the platform whose id
        /// attribute becomes the device folder.
        /// </summary>
        private List<XmlElement> platformElems;
        private List<XmlElement> titleElems;
        /// <summary>
        /// Log rows, newest first. The worker only changes this list through Dispatcher.Invoke, so
        /// every insert happens on the UI thread.
        /// </summary>
        private List<DownloadItem> downloadList = new List<DownloadItem>();

        /// <summary>
        /// The button handlers write this on the UI thread, and the worker polls it before each
        /// title. Pause and stop therefore take effect only between titles, not during a transfer.
        /// </summary>
        private Status status = Status.READY;
        /// <summary>
        /// 1-based index of the title being processed, and the total count. The worker sets both,
        /// and Update shows them as progress.
        /// </summary>
        private int currentTitle;
        private int totalTitles;
        /// <summary>
        /// Re-entry guard for Update.
        /// </summary>
        private bool updating;
        /// <summary>
        /// The last worker started, kept so that a new run is not started while it is still busy.
        /// </summary>
        private BackgroundWorker worker;

        public List<DownloadItem> DownloadItemList
        {
            // Returns the live list rather than a copy, so the caller sees the rows the worker
            // adds.
            get { return downloadList; }
        }

        public DownloadDialog(List<XmlElement> platformElems, List<XmlElement> titleElems, String title)
        {
            this.platformElems = platformElems;
            this.titleElems = titleElems;

            InitializeComponent();
            Title = title;

            // The same Copy binding is attached to the window, the list and both buttons, so the
            // copy handler runs whichever of them has focus.
            CommandBinding copycmd = new CommandBinding(ApplicationCommands.Copy, CopyCmdExecuted, CopyCmdCanExecute);
            CommandBindings.Add(copycmd);
            TitleList.CommandBindings.Add(copycmd);
            Download.CommandBindings.Add(copycmd);
            Cancel.CommandBindings.Add(copycmd);
        }

        /// <summary>
        /// Download works as a toggle. A click while WORKING pauses and a click while PAUSED
        /// resumes. Only from READY does it start a new run, and after FINSIHED it does nothing.
        /// </summary>
        private void Download_Click(object sender, RoutedEventArgs e)
        {
            if (status == Status.FINSIHED)
                return;

            if (status == Status.WORKING)
            {
                status = Status.PAUSED;
                return;
            }

            if (status == Status.PAUSED)
            {
                status = Status.WORKING;
                return;
            }

            // A stop sets status to READY, but the worker may still be finishing its current
            // title. Without this check, a new click could start a second worker over the same
            // list.
            if (worker != null && worker.IsBusy)
                return;

            // Don't try verifying the file MD5 if the platform folders do NOT exist
            bool verifyDownload = System.IO.Directory.Exists(Application.FOLDER_);

            // Reset items in list
            downloadList.Clear();
            // Refreshes TitleList so that rows from a previous run disappear before the new run
            // begins.
            Update();

            // Start download
            status = Status.WORKING;

            BackgroundWorker bgworker = new BackgroundWorker();
            worker = bgworker;
            // Worker body, run off the UI thread. Every change to the list or the window goes
            // through Dispatcher.
            bgworker.DoWork += ((s, args) =>
            {
                totalTitles = titleElems.Count;
                currentTitle = 0;

                try
                {
                    for (int i = 0; i < titleElems.Count; i++)
                    {
                        // Stop
                        if (status == Status.READY)
                            return;

                        // Pause
                        while (status == Status.PAUSED)
                        {
                            // Polls once a second until a Download click sets status back to
                            // WORKING.
                            Thread.Sleep(1000);
                        }

                        currentTitle = i + 1;

                        // platformElems needs at least as many entries as titleElems. An
                        // out-of-range index is caught below and ends the run with a message box.
                        XmlElement platformElem = platformElems[i];
                        XmlElement titleElem = titleElems[i];
                        // A title without a Download child goes straight to its manual.
                        XmlElement downloadElem = DOM.GetChild(titleElem, "Download");
                        XmlElement manualElem;

                        // Download
                        if (downloadElem != null)
                        {
                            DownloadItem dlitem = new DownloadItem();
                            dlitem.device = DOM.GetAttributeValue(platformElem, "id");
                            dlitem.title = DOM.GetChildValue(titleElem, "Name");
                            dlitem.url = DOM.GetValue(downloadElem);
                            // Invoke blocks until the row is inserted at the top on the UI thread,
                            // so the later status changes always apply to a row that is already in
                            // the list.
                            Dispatcher.Invoke(new Action(() => downloadList.Insert(0, dlitem)));

                            // For the existence test, dest "*" means the files attribute holds a
                            // comma-separated list, and only its first name is checked. Otherwise
                            // the dest file itself is checked. The path is device, then
                            // GetValidFilePath of the title, then the file. For example, files
                            // "x,y" checks only x.
                            if (!(DOM.GetAttributeValue(downloadElem, "dest").Equals("*") ?
                                Downloader.FileExist(dlitem.device + "/" + Downloader.GetValidFilePath(dlitem.title) + "/" + Text.SplitString(DOM.GetAttributeValue(downloadElem, "files"), ",")[0]) :
                                Downloader.FileExist(dlitem.device + "/" + Downloader.GetValidFilePath(dlitem.title) + "/" + DOM.GetAttributeValue(downloadElem, "dest"))))
                            {
                                dlitem.status = "Download";
                                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new UpdateDelegate(this.Update));

                                XmlElement downloadNextElem = downloadElem;
                                bool isDownloadError = false;
                                bool isVerifyError = false;

                                // A title can come in several pieces. Each element with a next
                                // attribute is followed by its next sibling, which is downloaded
                                // the same way, until an element has no next attribute. A failed
                                // download ends the chain at once.
                                while (true)
                                {
                                    if (!Downloader.Download_ROM(DOM.GetValue(downloadNextElem), dlitem.device + "/" + dlitem.title,
                                        DOM.GetAttributeValue(downloadNextElem, "package"), DOM.GetAttributeValue(downloadNextElem, "src"),
                                        DOM.GetAttributeValue(downloadNextElem, "dest"), DOM.HasAttribute(downloadNextElem, "decompress"), DOM.HasAttribute(downloadNextElem, "fix")))
                                    {
                                        isDownloadError = true;
                                        break;
                                    }

                                    //verify downloaded files (MD5)
                                    if (verifyDownload)
                                    {
                                        // With dest "*", every name in files is verified, read
                                        // from the first Download element. Otherwise the dest of
                                        // the current piece is verified.
                                        if (DOM.GetAttributeValue(downloadElem, "dest").Equals("*"))
                                        {
                                            String[] dest = Text.SplitString(DOM.GetAttributeValue(downloadElem, "files"), ",");
                                            for (int k = 0; k < dest.Length; k++)
                                                if (!Downloader.Verify_File(dlitem.device + "/" + dlitem.title + "/" + dest[k]))
                                                    isVerifyError = true;
                                        }
                                        else if (!Downloader.Verify_File(dlitem.device + "/" + dlitem.title + "/" + DOM.GetAttributeValue(downloadNextElem, "dest")))
                                            isVerifyError = true;
                                    }

                                    if (!DOM.HasAttribute(downloadNextElem, "next"))
                                        break;
                                    downloadNextElem = (XmlElement)downloadNextElem.NextSibling;
                                }

                                // A download error outranks a checksum error, so a title with both
                                // shows Failed.
                                if (isDownloadError)
                                    dlitem.status = "Failed";
                                else if (isVerifyError)
                                    dlitem.status = "FailedChk";
                                else
                                    dlitem.status = "Done";

                                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new UpdateDelegate(this.Update));
                                Thread.Sleep(1000); // prevent buffer error
                            }
                            else //skip existing ROM
                            {
                                // Files already on disk are not fetched again. With verification
                                // on, the same chain is walked only to check MD5, so a corrupt
                                // existing file shows FailedChk instead of Exist.
                                bool isVerifyError = false;
                                if (verifyDownload)
                                {
                                    XmlElement downloadNextElem = downloadElem;
                                    while (true)
                                    {
                                        //verify downloaded files (MD5)
                                        if (DOM.GetAttributeValue(downloadElem, "dest").Equals("*"))
                                        {
                                            String[] dest = Text.SplitString(DOM.GetAttributeValue(downloadElem, "files"), ",");
                                            for (int k = 0; k < dest.Length; k++)
                                                if (!Downloader.Verify_File(dlitem.device + "/" + dlitem.title + "/" + dest[k]))
                                                    isVerifyError = true;
                                        }
                                        else if (!Downloader.Verify_File(dlitem.device + "/" + dlitem.title + "/" + DOM.GetAttributeValue(downloadNextElem, "dest")))
                                            isVerifyError = true;

                                        if (!DOM.HasAttribute(downloadNextElem, "next"))
                                            break;
                                        downloadNextElem = (XmlElement)downloadNextElem.NextSibling;
                                    }
                                }

                                if (isVerifyError)
                                    dlitem.status = "FailedChk";
                                else
                                    dlitem.status = "Exist";
                                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new UpdateDelegate(this.Update));

                                // For example, titles with i from 0 to 19, and with i = 99, 199
                                // and so on, wait 100 ms. Every other skipped title waits 10 ms.
                                if (i % 100 == 99 || i < 20) // slow down processing (fix thread locking during bacth file writing)
                                    Thread.Sleep(100);
                                else
                                    Thread.Sleep(10);
                            }
                        }

                        // Download manual
                        manualElem = DOM.GetChild(titleElem, "Manual");
                        if (manualElem != null)
                        {
                            DownloadItem manualdlItem = new DownloadItem();
                            // When a ROM row was just added, the manual row leaves device and
                            // title blank so that it sits as a sub item. Index 1 places it
                            // directly under that ROM row at the top.
                            manualdlItem.device = (downloadElem != null) ? "" : DOM.GetAttributeValue(platformElem, "id");
                            manualdlItem.title = (downloadElem != null) ? "" : DOM.GetChildValue(titleElem, "Name");
                            manualdlItem.url = DOM.GetValue(manualElem);
                            Dispatcher.Invoke(new Action(() => downloadList.Insert(1, manualdlItem)));

                            // Whether Manual.txt exists under FOLDER, the platform id and the
                            // cleaned name decides between fetching the manual and only checking
                            // it.
                            if (!System.IO.File.Exists(Application.FOLDER + "/" + DOM.GetAttributeValue(platformElem, "id") + "/" + Downloader.GetValidFilePath(DOM.GetChildValue(titleElem, "Name")) + "/Manual.txt"))
                            {
                                manualdlItem.status = "Download";
                                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new UpdateDelegate(this.Update));
                                bool isDownloadOK = false;

                                // With src, the manual is fetched like a ROM piece into
                                // Manual.txt, and a section is cut out afterwards. A maxLen
                                // attribute becomes the length limit, and the limit is -1 when the
                                // attribute is absent.
                                if (DOM.HasAttribute(manualElem, "src"))
                                {
                                    // Search and save the desired section in the "Manual.txt" file only if specified
                                    isDownloadOK = Downloader.Download_ROM(DOM.GetValue(manualElem), DOM.GetAttributeValue(platformElem, "id") + "/" + DOM.GetChildValue(titleElem, "Name"), DOM.GetAttributeValue(manualElem, "package"), DOM.GetAttributeValue(manualElem, "src"), "Manual.txt", DOM.HasAttribute(manualElem, "decompress"), DOM.HasAttribute(manualElem, "fix"));
                                    if ((isDownloadOK && DOM.HasAttribute(manualElem, "start")) || DOM.HasAttribute(manualElem, "end"))
                                        Downloader.Extract_Manual(DOM.GetAttributeValue(platformElem, "id") + "/" + DOM.GetChildValue(titleElem, "Name") + "/Manual.txt", DOM.GetAttributeValue(manualElem, "start"), DOM.GetAttributeValue(manualElem, "end"), DOM.HasAttribute(manualElem, "maxLen") ? DOM.GetAttributeInt(manualElem, "maxLen") : -1);
                                }
                                else
                                {
                                    // Search and only save the desired section
                                    isDownloadOK = Downloader.Download_Manual(DOM.GetValue(manualElem), DOM.GetAttributeValue(platformElem, "id") + "/" + DOM.GetChildValue(titleElem, "Name"), DOM.GetAttributeValue(manualElem, "start"), DOM.GetAttributeValue(manualElem, "end"), DOM.HasAttribute(manualElem, "maxLen") ? DOM.GetAttributeInt(manualElem, "maxLen") : -1);
                                }

                                // A manual that downloaded but fails MD5 shows FailedChk. Without
                                // verification, a successful download is simply Done.
                                if (isDownloadOK)
                                {
                                    manualdlItem.status = "Done";
                                    if (verifyDownload && !Downloader.Verify_File(DOM.GetAttributeValue(platformElem, "id") + "/" + DOM.GetChildValue(titleElem, "Name") + "/Manual.txt"))
                                        manualdlItem.status = "FailedChk";
                                }
                                else
                                {
                                    manualdlItem.status = "Failed";
                                }

                                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new UpdateDelegate(this.Update));
                                Thread.Sleep(1000); // prevent buffer error
                            }
                            else
                            {
                                if (verifyDownload)
                                {
                                    if (!Downloader.Verify_File(DOM.GetAttributeValue(platformElem, "id") + "/" + DOM.GetChildValue(titleElem, "Name") + "/Manual.txt"))
                                        manualdlItem.status = "FailedChk";
                                    else
                                        manualdlItem.status = "Exist";
                                }
                                else
                                {
                                    manualdlItem.status = "Exist";
                                }
                                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new UpdateDelegate(this.Update));

                                // Same pacing as for skipped ROMs: 100 ms for the first 20 titles
                                // and every hundredth one, 10 ms otherwise.
                                if (i % 100 == 99 || i < 20) // slow down processing (fix thread locking during bacth file writing)
                                    Thread.Sleep(100);
                                else
                                    Thread.Sleep(10);
                            }
                        }
                    }

                    // Reached only when the loop ran through every title. A stop returns earlier
                    // and leaves status READY.
                    status = Status.FINSIHED;
                }
                catch (Exception ex)
                {
                    // Any exception from parsing, file access or indexing puts the run back in
                    // READY, so Download can start again. The message box is shown on the UI
                    // thread with this window as its owner.
                    status = Status.READY;
                    Dispatcher.BeginInvoke(new Action(() => System.Windows.MessageBox.Show(this, ex.Message, Title)));
                }
            });

            bgworker.RunWorkerAsync();
        }

        /// <summary>
        /// Cancel stops a WORKING run instead of closing the window, and the worker returns at its
        /// next title check. From READY, PAUSED or FINSIHED, Cancel closes the window.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (status == Status.WORKING) // stop and reset
            {
                status = Status.READY;
                Download.IsEnabled = true;
            }
            else
                Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Routes closing through Cancel_Click, so a WORKING worker sees READY and stops at its
            // next title.
            Cancel_Click(this, null);
        }

        // Copy text to clipboard
        private void CopyCmdExecuted(object target, ExecutedRoutedEventArgs e)
        {
            String buffer = String.Empty;

            // Use full log if no items are selected
            IList outputItems;
            // When no rows or all rows are selected, the whole log is copied. Otherwise only the
            // selected rows are copied.
            if (TitleList.SelectedItems.Count <= 0 || TitleList.SelectedItems.Count == TitleList.Items.Count)
                outputItems = TitleList.Items;
            else
                outputItems = TitleList.SelectedItems;

            // Buffer the text
            String lineBuffer = String.Empty;
            // The list is newest first, so each line is prepended to build oldest-first text. A
            // line starting with a space is a sub item and goes right after the first line of
            // lineBuffer instead. For example, rows R2, M2 (leading space), R1 become R1, R2, M2,
            // which keeps the manual under its ROM.
            foreach (Object item in outputItems)
            {
                String outputLine = item.ToString();
                if (outputLine[0] == ' ') // sub item, append at the end of platform title
                {
                    int pos = lineBuffer.IndexOf(Environment.NewLine);
                    if (pos != -1)
                        lineBuffer = lineBuffer.Substring(0, pos) + Environment.NewLine + outputLine + lineBuffer.Substring(pos);
                    else
                        lineBuffer = outputLine + Environment.NewLine + lineBuffer;
                }
                else
                    lineBuffer = outputLine + Environment.NewLine + lineBuffer;

                // Write at 4096 bytes mark.  Clipboard does not support writing sufficient text at one time
                if (lineBuffer.Length > 4096)
                {
                    // Full chunks are also prepended to buffer, because later chunks hold older
                    // rows. A sub item that arrives just after a flush has no parent line, so it
                    // starts the new chunk.
                    buffer = lineBuffer + buffer;
                    lineBuffer = String.Empty;
                }
            }
            // Flushes the last partial chunk.
            buffer = lineBuffer + buffer;

            // Write to Clipboard
            SetText(buffer);
        }

        private void CopyCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Copy is always enabled, even when the log is empty.
            e.CanExecute = true;
        }

        //Update the contents of the dialog
        private void Update()
        {
            // Refreshes the list view so that changed row fields show, then sets the Download
            // caption to progress such as 3/10, or to Done once currentTitle reaches totalTitles.
            // A call made while an update is already running is dropped.
            if (updating)
                return;

            updating = true;
            TitleList.Items.Refresh();

            // totalTitles stays 0 until a worker starts, so before the first run the button keeps
            // its own caption.
            if (totalTitles > 0)
            {
                if (currentTitle == totalTitles)
                    Download.Content = "Done";
                else
                    Download.Content = currentTitle.ToString() + "/" + totalTitles.ToString();
            }

            updating = false;
        }

        // Object for download log output
        public class DownloadItem
        {
            /// <summary>
            /// Raw fields written by the worker. ToString reads them through the properties below.
            /// </summary>
            public string title;
            public string device;
            public string url;
            public string status;

            public String Title { get { return title; } set { title = value; } }
            /// <summary>
            /// The displayed device swaps underscores in the platform id for spaces, while the
            /// setter stores the raw id.
            /// </summary>
            public String Device { get { return device.Replace("_", " "); } set { device = value; } }
            public String URL { get { return url; } set { url = value; } }
            public String Status { get { return status; } set { status = value; } }

            public override string ToString()
            {
                // Builds one log line from Title, Device, URL and Status through Text.Create, with
                // widths 60, 26, 120 and 10. The copy handler treats a line whose first character
                // is a space as a sub item.
                return Text.Create(Title, 60, true) + Text.Create(Device, 26, true) + Text.Create(URL, 120, true) + Text.Create(Status, 10, true);
            }
        }
    }
}
