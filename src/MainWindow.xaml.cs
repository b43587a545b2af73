/*
 * Runs a tray agent that polls a print service for jobs meant for one configured printer queue,
 * prints them and reports each result back to the service. The constructor reads settings and
 * builds the tray icon and menu, the client and two timers. The poll timer's handler fetches jobs
 * into PrintJobs, and the cleanup timer prunes both lists. Adding to PrintJobs raises
 * CollectionChanged, whose handler decodes and prints each new job, marks it printed or errored
 * with the service, and moves it into PrintedJobs on the dispatcher. Closing or minimizing only
 * hides the window; the tray Exit item and startup failures shut the application down.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Linq;
using System.Text;
using System.Timers;
using System.Windows;
using TabletDirector.Models.Enums;
using TabletDirector.Models.ImportModels;
using DocumentServices;
using TabletDirector.Printer.Properties;
using TabletDirectorSDK;

namespace TabletDirector.Printer
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Fires the poll that fetches new jobs. AutoReset repeats it at the configured interval,
        /// and it is raised on a thread-pool thread rather than the UI thread.
        /// </summary>
        private Timer _downloadTimer;
        /// <summary>
        /// Fires every 30 minutes to prune jobs whose PrintedDateTime is more than a minute old
        /// from both lists.
        /// </summary>
        private Timer _downloadRemoveTimer;
        
        /// <summary>
        /// Jobs waiting to print. Adding one starts its printing through
        /// PrintJobs_CollectionChanged, so an Add acts as the print request. The timers reach it
        /// under a lock on this collection.
        /// </summary>
        protected ObservableCollection<PrintJob> PrintJobs = new ObservableCollection<PrintJob>();
        /// <summary>
        /// Jobs that printed successfully, bound to PrintedGrid. It is changed only through the
        /// Dispatcher because the grid reads it on the UI thread.
        /// </summary>
        protected ObservableCollection<PrintJob> PrintedJobs = new ObservableCollection<PrintJob>();
        private readonly PdfPrinting pdfPrinting;
        private DocumentUtilities docUtilities;
        /// <summary>
        /// Queue name from the PrinterQueue setting. It selects which jobs are fetched and labels
        /// the tray tip and the window title.
        /// </summary>
        private readonly string _printer;
        private readonly TabletDirectorClient _client;
        /// <summary>
        /// Guards against overlapping polls when a fetch takes longer than the timer interval: 1
        /// while a poll runs, tested and set in one atomic step.
        /// </summary>
        private int polling;
        private readonly LoggingService _logger;

        public MainWindow()
        {
            // Any exception during setup, including a PullInterval that int.Parse rejects, falls
            // to the catch, which logs it and shuts down.
            try
            {
                InitializeComponent();
                _logger = new LoggingService("TabletDirector.Printer");
                _logger.Info("Tablet Director Printer Startup");

                //hide window
                WindowState = WindowState.Minimized;

                //setup tray icon
                var notification = new System.Windows.Forms.NotifyIcon
                {
                    Icon = new System.Drawing.Icon("Favicon.ico")
                };
                _printer = ConfigurationManager.AppSettings["PrinterQueue"];

                notification.BalloonTipText = $"Tablet Director - Printer Queue - {_printer}";
                notification.Visible = true;
                // Disposing the icon when the application exits removes it from the notification
                // area.
                Application.Current.Exit += (sender, args) => notification.Dispose();
                notification.DoubleClick += Notification_DoubleClick;
                var menu = new System.Windows.Forms.ContextMenu();
                pdfPrinting = new PdfPrinting();
                docUtilities = new DocumentUtilities();
                var show = new System.Windows.Forms.MenuItem();
                show.Text = "Show";
                show.Click += MenuItem_Click;
                menu.MenuItems.Add(show);
                var exit = new System.Windows.Forms.MenuItem();
                exit.Text = "Exit";
                exit.Click += ExitMenuItem_Click;
                menu.MenuItems.Add(exit);
                notification.ContextMenu = menu;


                // MainWindow_Closing cancels the close, so the close box only hides the window and
                // polling carries on.
                Closing += MainWindow_Closing;
                DatePicker.SelectedDate = DateTime.Today;

                //observable collection
                PrintJobs.CollectionChanged += PrintJobs_CollectionChanged;

                //Create Instance of the Client
                var url = ConfigurationManager.AppSettings["TabletDirectorUrl"];
                var apiKey = ConfigurationManager.AppSettings["ApiKey"];

                if (string.IsNullOrEmpty(url))
                {
                    _logger.Error("Tablet Director Url not set, config may not have been setup. Shutting down.");
                    Application.Current.Shutdown();
                }

                _client = new TabletDirectorClient(url, apiKey);

                Title = $"CYNOTIA Printing Agent - {_printer}";

                // The grid shows only printed jobs; pending PrintJobs are not bound to any control
                // here.
                PrintedGrid.ItemsSource = PrintedJobs;

                //setup timer to pull down events
                var pullIntervalSeconds = int.Parse(ConfigurationManager.AppSettings["PullInterval"]);

                //validate time, less then 3 second runs to great a risk on ddos
                if (pullIntervalSeconds < 3) pullIntervalSeconds = 5;

                // The interval is in milliseconds. For example, PullInterval 10 gives 10000, and
                // any value under 3 becomes 5, so 2 gives 5000 rather than 3000.
                _downloadTimer =
                    new Timer(new TimeSpan(0, 0, 0, pullIntervalSeconds).TotalMilliseconds)
                    {
                        AutoReset = true
                    };
                _downloadTimer.Elapsed += _downloadTimer_Elapsed;
                _downloadTimer.Start();
                // Starting the flag at 0 lets the first Elapsed claim the poll; that first Elapsed
                // arrives only after one full interval.
                polling = 0;

                // 30 minutes is 1,800,000 milliseconds.
                _downloadRemoveTimer =
                    new Timer(new TimeSpan(0, 0, 30, 0).TotalMilliseconds)
                    {
                        AutoReset = true
                    };
                _downloadRemoveTimer.Elapsed += _downloadRemoveTimer_Elapsed;
                _downloadRemoveTimer.Start();

                _logger.Info($"Polling every {_downloadTimer.Interval}");
                _logger.Info("Startup done");
            }
            catch (Exception ex)
            {
                // A setup error leaves the agent without its timers or client, so it is logged, when
                // the logger exists, and the application shuts down.
                _logger?.ErrorException("Error starting print agent", ex);
                Application.Current.Shutdown();
            }
        }


        private void _downloadRemoveTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _logger.Info("Removing old print jobs from service list");

            try
            {
                // The list is copied with ToList before any removal, so removing items does not
                // change the sequence being enumerated. It is copied on the dispatcher thread,
                // where prints add to it.
                var jobs = Dispatcher.Invoke(() => PrintedJobs.Where(p => p.PrintedDateTime <= DateTime.Now.Subtract(new TimeSpan(0, 1, 0)))
                    .ToList());

                // Each removal has its own try, so one failure is logged and the rest of the loop
                // still runs.
                foreach (var printJob in jobs)
                    try
                    {
                        Dispatcher.Invoke(delegate { PrintedJobs.Remove(printJob); });
                    }
                    catch (Exception ex)
                    {
                        _logger.ErrorException("Error remove job from list", ex);
                    }

                // Jobs in PrintJobs that were never printed keep a default PrintedDateTime, which
                // is earlier than any cutoff. They are removed here too. The download timer adds
                // to PrintJobs on its own thread, so both hold its lock.
                lock (PrintJobs)
                {
                    jobs = PrintJobs.Where(p => p.PrintedDateTime <= DateTime.Now.Subtract(new TimeSpan(0, 1, 0)))
                        .ToList();

                    foreach (var printJob in jobs)
                        try
                        {
                            // Removal raises CollectionChanged with a Remove action, which the
                            // print handler ignores, so pruning never prints anything.
                            Dispatcher.Invoke(delegate { PrintJobs.Remove(printJob); });
                        }
                        catch (Exception ex)
                        {
                            _logger.ErrorException("Error remove job from list", ex);
                        }
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorException("Error remove jobs from list", ex);
            }
        }

        /// <summary>
        /// Fetches a batch for this printer and adds each job to PrintJobs. The job prints
        /// synchronously inside that Add, and the lock is still held, so the cleanup timer waits
        /// for it. The next fetch therefore starts only after the whole batch has printed or
        /// failed. The method then calls itself while the batch held a job with data, so a backlog
        /// drains within one poll.
        /// </summary>
        private void GetPrintJobs()
        {
            try
            {
                _logger.Info("Getting Print Jobs");
                // Jobs come from the service for this printer only. A job with empty DocumentData
                // is skipped and never reported, so a batch of only such jobs ends the checks for
                // more.
                var messages = _client.GetPrintJobs(_printer);

                if (messages.Count > 0)
                {
                    foreach (var printJob in messages)
                        try
                        {
                            //check by id to make sure we don't have duplicates in the queue
                            lock (PrintJobs)
                                if (!string.IsNullOrEmpty(printJob.DocumentData))
                                    if (PrintJobs.Any(p => p.Id == printJob.Id))
                                    {
                                        // A job already queued under the same Id is replaced
                                        // rather than kept twice. The Add raises CollectionChanged
                                        // again, so the new copy prints even if the older one had
                                        // already printed.
                                        PrintJobs.Remove(PrintJobs.FirstOrDefault(p => p.Id == printJob.Id));
                                        PrintJobs.Add(printJob);
                                    }
                                    else
                                    {
                                        // A new Id is added here and printed during this same
                                        // call.
                                        PrintJobs.Add(printJob);
                                    }
                        }
                        catch (Exception ex)
                        {
                            _logger.ErrorException("Error adding print job to queue", ex);
                        }

                    _logger.Info("Done Getting Print Jobs");
                    //check for more
                    if (messages.Any(m => !string.IsNullOrEmpty(m.DocumentData)))
                        GetPrintJobs();
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorException("Error getting printing messages", ex);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread for each tick. A tick that finds a poll still running does
        /// nothing and leaves the next tick to try.
        /// </summary>
        private void _downloadTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                _logger.Info("Timer Event Fired - Running Getting Print Jobs");
                // The check and the set are one atomic step, so of two Elapsed events that fire
                // close together only one starts a poll.
                if (System.Threading.Interlocked.Exchange(ref polling, 1) == 0)
                {
                    _logger.Info("Polling Started");
                    // GetPrintJobs catches the exceptions from fetching and adding inside itself,
                    // so the flag is reset even after a failed fetch, and the next tick can poll.
                    GetPrintJobs();
                    polling = 0;
                    _logger.Info("Polling Done");
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorException("Error getting printing messages on timer", ex);
            }
        }

        /// <summary>
        /// Runs on whichever thread changed PrintJobs. For adds, that is the poll thread inside
        /// GetPrintJobs's lock, not the UI thread. Only Add actions print.
        /// </summary>
        private void PrintJobs_CollectionChanged(object sender,
            System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
                foreach (PrintJob printJob in e.NewItems)
                    try
                    {
                        _logger.Info("Printing {0}", printJob.DocumentName);

                        // DocumentData is Base64. Text that is not valid Base64 throws a
                        // FormatException, and the catch reports the job as errored.
                        var bytes = Convert.FromBase64String(printJob.DocumentData);


                        switch (printJob.DocumentType)
                        {
                            // Word documents go to the queue named in the PrinterQueue setting.
                            // Every other type is sent to the job's own Printer.
                            case DocumentType.Word:
                                docUtilities.PrintWordDoc(bytes,
                                    ConfigurationManager.AppSettings["PrinterQueue"]);

                                break;
                            // The false third argument is passed for PDF and for every converted
                            // type; PDFLabel and unmatched types use the two-argument call.
                            case DocumentType.Pdf:
                                pdfPrinting.Print(bytes, printJob.Printer, false);
                                break;
                            // The HTML bytes are decoded as UTF-8 text, then converted to a PDF
                            // sized by PaperSize.
                            case DocumentType.Html:
                                pdfPrinting.Print(
                                    docUtilities.ConvertHtmlToPdfByteArray(
                                        Encoding.UTF8.GetString(bytes), printJob.PaperSize), printJob.Printer, false);
                                break;
                            // The four image types share one conversion, so each Horizontal case
                            // prints exactly like its plain one.
                            case DocumentType.Image:
                                pdfPrinting.Print(
                                    docUtilities.ConvertImageToPdf(
                                        bytes, printJob.PaperSize), printJob.Printer, false);
                                break;
                            case DocumentType.ImageHorizontal:
                                pdfPrinting.Print(
                                    docUtilities.ConvertImageToPdf(
                                        bytes, printJob.PaperSize), printJob.Printer, false);
                                break;
                            case DocumentType.JPG:
                                pdfPrinting.Print(
                                    docUtilities.ConvertImageToPdf(
                                        bytes, printJob.PaperSize), printJob.Printer, false);
                                break;
                            case DocumentType.JPGHorizontal:
                                pdfPrinting.Print(
                                    docUtilities.ConvertImageToPdf(
                                        bytes, printJob.PaperSize), printJob.Printer, false);
                                break;
                            // TIFF has its own converter, again the same for both orientations.
                            case DocumentType.Tiff:
                                pdfPrinting.Print(
                                    docUtilities.ConvertTiffToPdf(
                                        bytes, printJob.PaperSize), printJob.Printer, false);
                                break;
                            case DocumentType.TiffHorizontal:
                                pdfPrinting.Print(
                                    docUtilities.ConvertTiffToPdf(
                                        bytes, printJob.PaperSize), printJob.Printer, false);
                                break;
                            case DocumentType.PDFLabel:
                                pdfPrinting.Print(bytes, printJob.Printer);

                                break;
                            // A type with no case of its own is passed to Print as raw bytes,
                            // without conversion.
                            default:
                                pdfPrinting.Print(bytes, printJob.Printer);
                                break;
                        }

                        // The service is told of success before PrintedDateTime is set. If this
                        // call throws, the catch marks the same job errored, and it never reaches
                        // PrintedJobs.
                        _client.SetPrintJobPrinted(printJob);
                        // This time starts the one-minute age that the cleanup timer checks. The
                        // same object is still in PrintJobs, so both lists see it.
                        printJob.PrintedDateTime = DateTime.Now;
                        // Goes through the Dispatcher because PrintedGrid is bound to this
                        // collection and this handler runs off the UI thread.
                        Dispatcher.Invoke(delegate { PrintedJobs.Add(printJob); });
                    }
                    catch (Exception exception)
                    {
                        _logger.ErrorException("Error printing message", exception);
                        // If this call throws as well, the exception leaves the handler and
                        // reaches the Add in GetPrintJobs, whose per-job catch logs it.
                        _client.SetPrintJobErrored(printJob);
                    }
        }


        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling keeps the process and its timers alive while the window hides.
            e.Cancel = true;
            Hide();
            WindowState = WindowState.Minimized;
        }

        private void ExitMenuItem_Click(object sender, EventArgs e)
        {
            // Raises the application's Exit event, whose handler disposes the tray icon.
            Application.Current.Shutdown();
        }

        private void MenuItem_Click(object sender, EventArgs e)
        {
            Show();
            WindowState = WindowState.Normal;
        }

        private void Notification_DoubleClick(object sender, EventArgs e)
        {
            Show();
            WindowState = WindowState.Normal;
        }


        /// <summary>
        /// Once minimized, the window is hidden from the taskbar. The tray icon's Show item or a
        /// double-click brings it back.
        /// </summary>
        protected override void OnStateChanged(EventArgs e)
        {
            if (WindowState == WindowState.Minimized) Hide();
            base.OnStateChanged(e);
        }

        private void MenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            // Stops only the poll timer; the cleanup timer keeps running. No handler here starts
            // the poll timer again.
            _downloadTimer.Stop();
        }
    }
}
