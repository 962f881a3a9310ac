/*
 * Keeps the application's list of recently opened .x2v files and mirrors it into three places: an
 * XML file in the user storage folder, a menu collection exposed through RecentFileListMenus, and
 * the Windows taskbar jump list. OnStartup reads the command line for the startup mode, the
 * test-mode switches and a file path. It then loads the saved paths and builds the menu items and
 * jump tasks from them. RecentFileOpened updates all three stores when a file is opened. Choosing
 * a menu item runs the shared RelayCommand, which raises OpenRecentFileRequested with the path.
 * The queue, menus and jump list are created in OnStartup, so the public methods need it to have
 * run first.
 */
using System.Collections.Generic;
using System.IO;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;
using System.Xml;
using System.Xml.Serialization;

using X2View.Domain.Utilities;
using X2View.GUI.Utilities;
using X2View.GUI.Properties;
using X2View.Language;

using System;

namespace X2View.GUI
{
    public partial class App
    {
        /// <summary>
        /// The file holds an XML-serialized string array despite its extension; it is read from and
        /// rewritten in the user storage folder.
        /// </summary>
        private const string recentFileListFileName = "RecentFileList.bin";
        private readonly string userStoragePath;
        private readonly string applicationPath;
        private ObservableCollection<MenuItem> recentFileListMenus;
        private RelayCommand recentFileListCommand;
        private JumpList jumpList;
        /// <summary>
        /// Holds the oldest path at the head and the newest at the tail, with at most five entries;
        /// RecentFilePaths exposes this same instance once OnStartup assigns it.
        /// </summary>
        private Queue<string> recentFilePaths;

        public Queue<string> RecentFilePaths { get; private set; }
        public ReadOnlyObservableCollection<MenuItem> RecentFileListMenus { get; private set; }
        /// <summary>
        /// Public field set by OnStartup from the first command-line argument; it stays Normal when
        /// no mode keyword is given.
        /// </summary>
        public StartupMode CurrenStartupMode = StartupMode.Normal;

        public App()
        {
            userStoragePath = AssemblyInfoRetriever.GetUserStoragePath();
            // Used as the target of every jump task, so the shell relaunches this executable with
            // the chosen file path.
            applicationPath = Assembly.GetExecutingAssembly().Location;
        }

        /// <summary>
        /// Adds a valid path as the newest entry, moving it there if already present, and writes
        /// the whole queue to disk on each call. Example: with a,b,c queued, opening b again gives
        /// a,c,b.
        /// </summary>
        public void EnqueueRecentPath(string path)
        {
            // Paths not ending in .x2v are ignored, and nothing is saved.
            if (!IsValidX2ViewFilePath(path)) return;

            if (recentFilePaths.Contains(path))
                RemoveItemFromQueue(path);

            AddRecentPath(path);
            SaveRecentFilePaths(recentFilePaths);
        }

        private static bool IsValidX2ViewFilePath(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            // The comparison is case-sensitive, so a path ending in .X2V is rejected.
            return path.EndsWith(".x2v");
        }

        /// <summary>
        /// Rebuilds the queue without the item: drains it into a list in order, then re-adds every
        /// other element. The others keep their relative order, and all copies of the item are
        /// dropped.
        /// </summary>
        private void RemoveItemFromQueue(string item)
        {
            var tmp = new List<string>();
            while (recentFilePaths.Count > 0)
            {
                var elem = recentFilePaths.Dequeue();
                tmp.Add(elem);
            }
            tmp.Where(x => !x.Equals(item)).ToList().ForEach(AddRecentPath);
        }

        private void AddRecentPath(string path)
        {
            recentFilePaths.Enqueue(path);
            // Trims from the head so the oldest entries fall off; with a,b,c,d,e queued, adding f
            // dequeues a and leaves b,c,d,e,f.
            while (recentFilePaths.Count > 5)
                recentFilePaths.Dequeue();
        }

        /// <summary>
        /// Records the path in the queue and the saved file, then brings it to the top of the menu
        /// and the jump list.
        /// </summary>
        public void RecentFileOpened(string path)
        {
            EnqueueRecentPath(path);

            // True when EnqueueRecentPath accepted the path; only then are the menu and jump
            // entries moved and pruned against the queue.
            if (recentFilePaths.Contains(path))
            {
                // move to the top
                var toMove = jumpList.JumpItems.OfType<JumpTask>().FirstOrDefault(it => string.Compare(it.Arguments, "\"" + path + "\"", StringComparison.OrdinalIgnoreCase) == 0);
                // The lookup above matches against the quoted argument form and ignores case; when
                // no task matches, a new one is created for the insert.
                jumpList.JumpItems.Remove(toMove);
                jumpList.JumpItems.Insert(0, toMove ?? CreateJumpTaskForPath(path));

                // Menu items carry the raw path as CommandParameter; an existing item is moved to
                // index 0, and a missing one is created there.
                var menuItem = recentFileListMenus.FirstOrDefault(it => string.Compare(it.CommandParameter as string ?? string.Empty, path, StringComparison.OrdinalIgnoreCase) == 0);
                if (menuItem == null)
                    recentFileListMenus.Insert(0, CreateMenuItemForPath(path));
                else if (recentFileListMenus.IndexOf(menuItem) != 0)
                    recentFileListMenus.Move(recentFileListMenus.IndexOf(menuItem), 0);

                // The queue keeps five paths; the entries of a recorded path it dropped go as well.
                foreach (var stale in recentFileListMenus.Where(it => IsValidX2ViewFilePath(it.CommandParameter as string) && !recentFilePaths.Contains((string)it.CommandParameter)).ToList())
                    recentFileListMenus.Remove(stale);
                // Jump task arguments are unquoted before the comparison; tasks whose argument is
                // not an .x2v path are left in place, as are such menu items above.
                foreach (var stale in jumpList.JumpItems.OfType<JumpTask>().Where(it => IsValidX2ViewFilePath(it.Arguments.Trim('"')) && !recentFilePaths.Contains(it.Arguments.Trim('"'))).ToList())
                    jumpList.JumpItems.Remove(stale);
            }
            else
            {
                // Reached when the path was not queued, so the entries are added without any
                // pruning.
                jumpList.JumpItems.Insert(0, CreateJumpTaskForPath(path));
                recentFileListMenus.Insert(0, CreateMenuItemForPath(path));
            }

            // Commits the edited jump list to the Windows shell; changes to JumpItems have no
            // effect until this call.
            jumpList.Apply();
        }

        private MenuItem CreateMenuItemForPath(string path)
        {
            var fileName = Path.GetFileName(path);
            return new MenuItem
            {
                Header = fileName,
                Command = recentFileListCommand,
                CommandParameter = path
            };
        }

        /// <summary>
        /// Arguments are quoted so that a path containing spaces reaches the launched process as a
        /// single argument.
        /// </summary>
        private JumpTask CreateJumpTaskForPath(string path)
        {
            var fileName = Path.GetFileName(path);
            return new JumpTask
            {
                CustomCategory = "Recent",
                Title = fileName,
                Arguments = "\"" + path + "\"",
                ApplicationPath = applicationPath
            };
        }

        public sealed class FilePathEventArgs : EventArgs
        {
            private readonly string myPath;

            public string Path { get { return myPath; } }

            public FilePathEventArgs(string path)
            {
                myPath = path;
            }
        }

        /// <summary>
        /// Reads the arguments first, then builds the recent-file state. recentFileListCommand must
        /// exist before CreateFileListMenus runs, because each menu item takes that command.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            // A mode keyword counts only as the first argument; in those two modes the test-mode
            // switches are not examined.
            if (e.Args.Any() && e.Args[0].Equals(Strings.PinkEdition_Argument))
                CurrenStartupMode = StartupMode.Pink;

            else if (e.Args.Any() && e.Args[0] == "special")
                CurrenStartupMode = StartupMode.Special;

            else if (e.Args.Any())
            {
                //check for testmode
                var testMode = e.Args.FirstOrDefault(x => x.ToLower() == "-testmode:on");

                if (testMode != null)
                    Settings.Default.TestMode = true;

                // Checked after -testmode:on, so when both switches are given, test mode ends up
                // off.
                testMode = e.Args.FirstOrDefault(x => x.ToLower() == "-testmode:off");

                if (testMode != null)
                    Settings.Default.TestMode = false;

                // Persists the test-mode flag for later runs, even when neither switch was
                // present.
                Settings.Default.Save();
            }

            recentFileListCommand = new RelayCommand(parameter => OnOpenRecentFileRequested(parameter as string));
            recentFilePaths = ReadSavedRecentFilePaths();
            RecentFilePaths = recentFilePaths;
            recentFileListMenus = CreateFileListMenus(recentFilePaths);
            // The read-only wrapper views the same collection, so later inserts and moves in
            // recentFileListMenus show through to any bindings.
            RecentFileListMenus = new ReadOnlyObservableCollection<MenuItem>(recentFileListMenus);
            var filePathArg = FindFileNameArg(e.Args);

            if (!string.IsNullOrEmpty(filePathArg))
                Properties["ArbitraryArgName"] = filePathArg;

            // The shell's own Recent and Frequent categories are turned off, leaving only the
            // custom category that CreateJumpTaskForPath fills.
            jumpList = new JumpList { ShowRecentCategory = false, ShowFrequentCategory = false };
            UpdateRecentFiles(jumpList, recentFilePaths);
            JumpList.SetJumpList(this, jumpList);
            jumpList.Apply();
        }

        /// <summary>
        /// Returns the first argument that is neither a switch nor a mode keyword, or null when
        /// none remains. Example: the arguments -testmode:on C:\a.x2v yield C:\a.x2v.
        /// </summary>
        private static string FindFileNameArg(IEnumerable<string> args)
        {
            var usableArgs = args.Where(x => !x.StartsWith("-") && x != "special" && x != Strings.PinkEdition_Argument);
            var enumerable = usableArgs as string[] ?? usableArgs.ToArray();
            return !enumerable.Any() ? null : enumerable[0];
        }

        private ObservableCollection<MenuItem> CreateFileListMenus(IEnumerable<string> filePaths)
        {
            var result = new ObservableCollection<MenuItem>();

            // Menu items are created in queue order, oldest first.
            foreach (var filePath in filePaths)
            {
                result.Add(CreateMenuItemForPath(filePath));
            }

            return result;
        }

        private Queue<string> ReadSavedRecentFilePaths()
        {
            try
            {
                var path = Path.Combine(userStoragePath, recentFileListFileName);

                // A missing file yields an empty list, and any read or deserialization failure
                // below is also turned into an empty queue.
                if (!File.Exists(path)) return new Queue<string>();

                using (Stream stream = File.OpenRead(path))
                using (var reader = XmlReader.Create(stream))
                {
                    var serializer = new XmlSerializer(typeof(string[]));
                    return new Queue<string>((string[])serializer.Deserialize(reader));
                }
            }
            catch
            {
                return new Queue<string>();
            }
        }

        private void UpdateRecentFiles(JumpList jList, IEnumerable<string> paths)
        {
            foreach (var p in paths)
                jList.JumpItems.Add(CreateJumpTaskForPath(p));
        }

        private void OnOpenRecentFileRequested(string parameter)
        {
            // Nothing is raised when there are no subscribers or the parameter is empty.
            if (OpenRecentFileRequested != null && !string.IsNullOrEmpty(parameter))
                OpenRecentFileRequested(this, new FilePathEventArgs(parameter));
        }

        private void SaveRecentFilePaths(Queue<string> paths)
        {
            try
            {
                var path = Path.Combine(userStoragePath, recentFileListFileName);
                // File.Create overwrites the previous list. Failures are logged and not thrown, so
                // the in-memory queue stays updated.
                using (Stream stream = File.Create(path))
                {
                    var serializer = new XmlSerializer(typeof(string[]));
                    serializer.Serialize(stream, paths.ToArray());
                }
            }
            catch (Exception exception)
            {
                X2VLogger.Log(string.Format("Could not save recent files to {0} in SaveRecentFilePaths method of App.xaml.cs", Environment.SpecialFolder.ApplicationData.ToString()), exception);
            }
        }

        public event EventHandler<FilePathEventArgs> OpenRecentFileRequested;

        public enum StartupMode
        {
            ExternalFileOpen,
            Normal,
            Pink,
            Special
        }
    }
}
