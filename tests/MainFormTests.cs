/*
 * Drives MainForm end to end through its controls, looked up by name, and reaches its private
 * fields and the grid's protected handlers through reflection. Each test builds a throwaway
 * download tree under a fresh temp folder with Tree and Part, and fills chosen segment files with
 * real media from ffmpeg via Media. Loaded then fills the grid, and the tests assert on the
 * DataTable bound to videogv. Start clicks the start button and pumps messages until the form
 * re-enables it, so a test must call Loaded before Start and read statuses only afterwards. Covers
 * come from a loopback HttpListener or, where failure is wanted, from an unused port.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace 哔哩哔哩视频重命名.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void StartOpensTheMainWindow()
        {
            using (var form = new MainForm())
            {
                form.Show();
                Assert.Equal("哔哩哔哩视频重命名", form.Text);
                Assert.Equal(16, form.Icon.Width);
                foreach (var name in new[] { "openpathtb", "savepathtb", "startbtn", "loadbtn", "logocb", "videocb", "videogv" })
                    Assert.True(form.Controls[name].Visible, name);
                // Shown falls back to an empty table when the grid has no DataSource yet, so this
                // checks that nothing is listed before loading.
                Assert.Equal(0, Shown(form).Rows.Count);
            }
        }

        [Fact]
        public void SelectPutsTheChosenFolderIntoItsBox()
        {
            using (var form = new MainForm())
            {
                form.Show();
                // Each row names the dialog field, the button that opens that dialog, and the text
                // box that should receive the chosen path.
                foreach (var row in new[] { new[] { "openpathfbd", "selectpathbtn", "openpathtb" }, new[] { "savepathfbd", "selectsavepathbtn", "savepathtb" } })
                {
                    string dir = NewDir();
                    var fbd = (FolderBrowserDialog)Field(row[0]).GetValue(form);
                    var timer = new System.Windows.Forms.Timer { Interval = 200 };
                    // ShowDialog blocks the click but keeps pumping messages, so this UI-thread
                    // timer still ticks. It waits until a form other than the main one is open,
                    // treats that form as the dialog, and answers it with the temp folder and OK.
                    timer.Tick += delegate
                    {
                        Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
                        if (dialog == null) return;
                        timer.Stop();
                        fbd.SelectedPath = dir;
                        dialog.DialogResult = DialogResult.OK;
                    };
                    timer.Start();
                    Click(form, row[1]);
                    Assert.Equal(dir, form.Controls[row[2]].Text);
                }
            }
        }

        [Fact]
        public void OpenFolderStartsExplorerWithThePath()
        {
            string bin = NewDir(), log = Path.Combine(bin, "log");
            // The fake explorer script appends its arguments to the log, and putting its folder
            // first in PATH makes it the one that gets started.
            File.WriteAllText(Path.Combine(bin, "explorer"), "#!/bin/sh\necho \"$*\" >> " + log + "\n");
            Process.Start("chmod", "+x " + Path.Combine(bin, "explorer")).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                using (var form = new MainForm())
                {
                    form.Show();
                    form.Controls["openpathtb"].Text = "/源";
                    form.Controls["savepathtb"].Text = "/存";
                    Click(form, "openpathbtn");
                    Click(form, "opensavepathbtn");
                    // Polls up to 100 times at 50 ms, about five seconds, until both launches have
                    // written their line.
                    for (int i = 0; i < 100 && (!File.Exists(log) || File.ReadAllLines(log).Length < 2); i++)
                        Thread.Sleep(50);
                    // Both sides are sorted because the two processes may finish in either order.
                    Assert.Equal(new[] { "/源", "/存" }.OrderBy(a => a), File.ReadAllLines(log).OrderBy(a => a));
                }
            }
            finally
            {
                // PATH is restored even when an assertion fails, so later tests start the real
                // tools.
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void LoadListsTitlesPartsAndFiles()
        {
            string root = NewDir(), save = NewDir();
            Tree(root);
            using (var form = Loaded(root, save))
            {
                DataTable dt = Shown(form);
                // Two titles with one item each, plus one file row for the DASH part and two for
                // the .blv segments, make seven rows.
                Assert.Equal(new[] { "title", "item", "file", "title", "item", "file", "file" }.OrderBy(a => a), dt.Rows.Cast<DataRow>().Select(r => (string)r["类型"]).OrderBy(a => a));
                DataRow dash = Row(dt, "___标题一"), blv = Row(dt, "___标题二");
                // The number prefix may be 00 or 01, so the check holds whichever title the load
                // lists first.
                Assert.Matches(@"^\(0[01]\)_av1___标题一$", (string)dash["文本"]);
                Assert.Matches(@"^\(0[01]\)_av2___标题二$", (string)blv["文本"]);
                // The cover is saved inside the title's own folder, named after the title text
                // plus .jpg.
                Assert.Equal(Path.Combine(save, (string)dash["文本"], dash["文本"] + ".jpg"), dash["Logo路径"]);
                Assert.Equal("http://127.0.0.1/1.jpg", dash["Logo地址"]);

                DataRow[] rows = Following(dt, dash);
                Assert.Equal(new[] { "(001)_第一部分", "video.m4s" }, rows.Select(r => (string)r["文本"]));
                Assert.Equal(new[] { "预备", "" }, rows.Select(r => (string)r["处理状态"]));
                // The DASH part's file row shows only video.m4s, while the item row carries both
                // stream paths and the .mp4 target named after the item text.
                string part = Path.Combine(root, "av1", "c_1", "80");
                Assert.Equal(Path.Combine(part, "video.m4s"), rows[0]["源视频路径"]);
                Assert.Equal(Path.Combine(part, "audio.m4s"), rows[0]["源音频路径"]);
                Assert.Equal(Path.Combine(save, (string)dash["文本"], "(001)_第一部分.mp4"), rows[0]["源视频路径保存"]);

                rows = Following(dt, blv);
                // 2.blv is listed before 10.blv, which only a numeric order gives; a plain string
                // order would put 10.blv first.
                Assert.Equal(new[] { "(001)_第二集", "2.blv", "10.blv" }, rows.Select(r => (string)r["文本"]));
                Assert.Equal(new[] { "blv", "blv", "blv" }, rows.Select(r => (string)r["源视频类型"]));
                Assert.Equal(Path.Combine(root, "av2", "c_1", "lua.flv.80", "2.blv"), rows[0]["源视频路径"]);
                Assert.Equal(Path.Combine(save, (string)blv["文本"], "(001)_第二集.mp4"), rows[0]["源视频路径保存"]);

                // No part is processed yet, out of two.
                Assert.Equal("0/2", form.Controls["videosval"].Text);
                Assert.Equal("0/2", form.Controls["proval"].Text);
            }
        }

        [Fact]
        public void FoldButtonsShowAndHideRows()
        {
            string root = NewDir();
            Tree(root);
            using (var form = Loaded(root, NewDir()))
            {
                Click(form, "collapsebtn");
                // With everything collapsed only the two title rows remain; Kinds sorts the types,
                // so the rows are compared regardless of order.
                Assert.Equal("title,title", Kinds(form));
                Click(form, "expandbtn");
                Assert.Equal("file,file,file,item,item,title,title", Kinds(form));
                // filecollapsebtn hides only the three file rows and leaves the items and titles.
                Click(form, "filecollapsebtn");
                Assert.Equal("item,item,title,title", Kinds(form));
                Click(form, "fileexpandbtn");
                Assert.Equal("file,file,file,item,item,title,title", Kinds(form));

                var grid = (DataGridView)form.Controls["videogv"];
                // The row index comes from the bound table, on the assumption that grid row n
                // shows table row n.
                int title = Shown(form).Rows.IndexOf(Row(Shown(form), "___标题一"));
                MethodInfo click = typeof(DataGridView).GetMethod("OnCellContentClick", BindingFlags.NonPublic | BindingFlags.Instance);
                // Clicking column 6 of the first title's row folds just that title. Its item and
                // file rows vanish, leaving five rows, and the row's 按钮类型 becomes collapse. A
                // second click restores all seven.
                click.Invoke(grid, new object[] { new DataGridViewCellEventArgs(6, title) });
                Assert.Equal("file,file,item,title,title", Kinds(form));
                Assert.Equal("collapse", Row(Shown(form), "___标题一")["按钮类型"]);
                click.Invoke(grid, new object[] { new DataGridViewCellEventArgs(6, title) });
                Assert.Equal("file,file,file,item,item,title,title", Kinds(form));
            }
        }

        [Fact]
        public void StartDownloadsCoversAndMakesTheNamedMp4s()
        {
            string root = NewDir(), save = NewDir(), cover = Path.Combine(NewDir(), "cover.jpg");
            // A 64x48 still frame serves as the cover, so the saved jpg can be checked by its
            // width.
            Ffmpeg("-f lavfi -i testsrc=size=64x48 -frames:v 1 \"" + cover + "\"");
            var listener = new HttpListener();
            // FreePort lets the OS pick a free port and then releases it for the listener.
            int port = FreePort();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    // Close makes GetContext throw HttpListenerException, which ends this serving
                    // thread.
                    try { context = listener.GetContext(); } catch (HttpListenerException) { return; }
                    // 2.jpg answers with a page, not an image
                    byte[] bytes = context.Request.Url.AbsolutePath == "/1.jpg" ? File.ReadAllBytes(cover) : System.Text.Encoding.UTF8.GetBytes("<html></html>");
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            try
            {
                Tree(root, "http://127.0.0.1:" + port + "/");
                Media(root, "av1", "80", "video.m4s", "audio.m4s");
                // Both .blv segments become one-second clips, so the joined output should last
                // about two seconds.
                Media(root, "av2", "lua.flv.80", "10.blv", "2.blv");
                using (var form = Loaded(root, save))
                {
                    ((CheckBox)form.Controls["logocb"]).Checked = true;
                    ((CheckBox)form.Controls["videocb"]).Checked = true;
                    Start(form);
                    foreach (string title in new[] { "___标题一", "___标题二" })
                    {
                        DataRow row = Row(Shown(form), title);
                        string jpg = Path.Combine(save, (string)row["文本"], row["文本"] + ".jpg");
                        // Only /1.jpg returns image bytes. The first title therefore gets a
                        // 64-pixel-wide cover, and the second, whose download yields a page, gets
                        // no jpg at all.
                        if (title == "___标题一")
                            using (var image = System.Drawing.Image.FromFile(jpg))
                                Assert.Equal(64, image.Width);
                        else
                            Assert.False(File.Exists(jpg));
                        Assert.Equal("完成", Following(Shown(form), row)[0]["处理状态"]);
                    }
                    string dash = Path.Combine(save, (string)Row(Shown(form), "___标题一")["文本"], "(001)_第一部分.mp4");
                    // ffprobe prints one codec type per stream, so "video" then "audio" shows that
                    // the DASH streams were merged into one file.
                    Assert.Equal("video\naudio", Ffprobe("-show_entries stream=codec_type", dash));
                    string blv = Path.Combine(save, (string)Row(Shown(form), "___标题二")["文本"], "(001)_第二集.mp4");
                    // Two one-second segments give about two seconds once joined, and the range
                    // allows for encoding slack.
                    Assert.InRange(double.Parse(Ffprobe("-show_entries format=duration", blv)), 1.8, 2.5);
                    Assert.Equal("2/2", form.Controls["videosval"].Text);
                    Assert.Equal("2/2", form.Controls["proval"].Text);
                }
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public void StartCopiesALoneSegmentAndFailsAPartWhoseFfmpegCannotStart()
        {
            string root = NewDir(), save = NewDir();
            Tree(root);
            // Removing 10.blv leaves a single real segment, which the form copies instead of
            // joining; the copy is compared byte for byte below.
            File.Delete(Path.Combine(root, "av2", "c_1", "lua.flv.80", "10.blv"));
            Media(root, "av2", "lua.flv.80", "2.blv");
            using (var form = Loaded(root, save))
            {
                // Pointing the private ffmpegpath field at a nonexistent file makes launching
                // ffmpeg fail for the DASH part.
                Field("ffmpegpath").SetValue(form, Path.Combine(save, "missing", "ffmpeg.exe"));
                ((CheckBox)form.Controls["videocb"]).Checked = true;
                Start(form);
                DataRow title = Row(Shown(form), "___标题一"), dash = Following(Shown(form), title)[0];
                Assert.Equal("失败", dash["处理状态"]);
                DataRow[] blv = Following(Shown(form), Row(Shown(form), "___标题二"));
                Assert.Equal("完成", blv[0]["处理状态"]);
                // Cell formatting colors 失败 tomato and 完成 olive drab, and gives the title row's 文本
                // cell a green-yellow background with white text.
                Assert.Equal(System.Drawing.Color.Tomato, Formatted(form, dash, "处理状态").ForeColor);
                Assert.Equal(System.Drawing.Color.OliveDrab, Formatted(form, blv[0], "处理状态").ForeColor);
                Assert.Equal(System.Drawing.Color.FromArgb(187, 206, 8), Formatted(form, title, "文本").BackColor);
                // Color equality also compares whether a color is named, so the test compares ARGB
                // values to accept any white.
                Assert.Equal(System.Drawing.Color.White.ToArgb(), Formatted(form, title, "文本").ForeColor.ToArgb());
                Assert.Equal(File.ReadAllBytes((string)blv[0]["源视频路径"]), File.ReadAllBytes((string)blv[0]["源视频路径保存"]));
                Assert.Equal("2/2", form.Controls["proval"].Text);
                // loadbtn becomes enabled again once the run ends.
                Assert.True(form.Controls["loadbtn"].Enabled);
            }
        }

        [Fact]
        public void StartFailsAPartThatFfmpegCannotMakeOrWhoseFolderCannotBeMade()
        {
            // Nothing listens on this freshly released port, so every cover download fails while
            // the parts still run.
            string root = NewDir(), save = NewDir(), cover = "http://127.0.0.1:" + FreePort() + "/";
            Tree(root, cover);
            Part(root, "av3", "{\"media_type\":2,\"title\":\"标题三\",\"cover\":\"" + cover + "3.jpg\",\"page_data\":{\"part\":\"第三部分\"}}", "80", "video.m4s", "audio.m4s");
            using (var form = Loaded(root, save))
            {
                // empty streams and segments for parts one and two; a file where part three's folder goes
                File.WriteAllText(Path.Combine(save, (string)Row(Shown(form), "___标题三")["文本"]), "");
                ((CheckBox)form.Controls["logocb"]).Checked = true;
                ((CheckBox)form.Controls["videocb"]).Checked = true;
                Start(form);
                // Every part fails, yet each one is still counted, giving 3/3.
                foreach (string title in new[] { "___标题一", "___标题二", "___标题三" })
                    Assert.Equal("失败", Following(Shown(form), Row(Shown(form), title))[0]["处理状态"]);
                Assert.Equal("3/3", form.Controls["proval"].Text);
            }
        }

        // <root>/av1: one DASH part; <root>/av2: one part of two .blv segments, named so that only number order puts 2 before 10
        static void Tree(string root, string cover = "http://127.0.0.1/")
        {
            // A media_type of 2 with page_data.part gives a DASH layout in folder 80, and a
            // media_type of 1 with ep.index_title gives a .blv layout in lua.flv.80. Each cover is
            // the base URL plus the video number and .jpg.
            Part(root, "av1", "{\"media_type\":2,\"title\":\"标题一\",\"cover\":\"" + cover + "1.jpg\",\"page_data\":{\"part\":\"第一部分\"}}", "80", "video.m4s", "audio.m4s");
            Part(root, "av2", "{\"media_type\":1,\"title\":\"标题二\",\"cover\":\"" + cover + "2.jpg\",\"ep\":{\"index_title\":\"第二集\"}}", "lua.flv.80", "10.blv", "2.blv");
        }

        static void Part(string root, string video, string json, string sub, params string[] files)
        {
            // The part's media sits in <root>/<video>/c_1/<sub>, while entry.json goes one level
            // up, in c_1.
            string dir = Path.Combine(root, video, "c_1", sub);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(root, video, "c_1", "entry.json"), json);
            foreach (string file in files)
                File.WriteAllBytes(Path.Combine(dir, file), new byte[0]);
        }

        // real media made by ffmpeg over the named files of <root>/<video>/c_1/<sub>: video.m4s, audio.m4s or N.blv of one second
        static void Media(string root, string video, string sub, params string[] files)
        {
            foreach (string file in files)
            {
                string path = Path.Combine(root, video, "c_1", sub, file);
                // video.m4s and audio.m4s become fragmented MP4 files holding one stream each; any
                // other name becomes an FLV holding both video and audio.
                if (file == "video.m4s")
                    Ffmpeg("-f lavfi -i testsrc=size=160x120:rate=10 -t 1 -c:v libx264 -f mp4 -movflags frag_keyframe+empty_moov \"" + path + "\"");
                else if (file == "audio.m4s")
                    Ffmpeg("-f lavfi -i sine -t 1 -c:a aac -f mp4 -movflags frag_keyframe+empty_moov \"" + path + "\"");
                else
                    Ffmpeg("-f lavfi -i testsrc=size=160x120:rate=10 -f lavfi -i sine -t 1 -c:v libx264 -c:a aac -f flv \"" + path + "\"");
            }
        }

        static void Ffmpeg(string args) => Run("ffmpeg", "-loglevel error -y " + args);

        static string Ffprobe(string args, string file) => Run("ffprobe", "-v error " + args + " -of csv=p=0 \"" + file + "\"").Trim();

        static string Run(string exe, string args)
        {
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = Process.Start(psi))
            {
                // Standard output is read to the end before waiting, so the child process cannot
                // block on a full pipe.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // A non-zero exit fails the test, which also covers the fixtures that ffmpeg
                // makes.
                Assert.Equal(0, p.ExitCode);
                return output;
            }
        }

        static int FreePort()
        {
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            // Stopping the listener frees the port so the caller can bind it.
            tcp.Stop();
            return port;
        }

        // 开始处理, then pump the form's messages until the start button is enabled again
        static void Start(Form form)
        {
            Click(form, "startbtn");
            // loadbtn is disabled while processing runs, which shows that the click started a run.
            Assert.False(form.Controls["loadbtn"].Enabled);
            var watch = Stopwatch.StartNew();
            // Waits at most two minutes. DoEvents lets the form's queued UI updates, including the
            // final re-enable, run on this thread.
            while (!form.Controls["startbtn"].Enabled && watch.Elapsed < TimeSpan.FromMinutes(2))
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(form.Controls["startbtn"].Enabled);
        }

        // the style that the grid's CellFormatting gives a cell of a shown row
        static DataGridViewCellStyle Formatted(Form form, DataRow row, string column)
        {
            var grid = (DataGridView)form.Controls["videogv"];
            // The row index is the row's position in its table, and the style passed in starts
            // blank, so only what the handler sets shows up.
            var e = new DataGridViewCellFormattingEventArgs(grid.Columns[column].Index, row.Table.Rows.IndexOf(row), row[column], typeof(string), new DataGridViewCellStyle());
            // OnCellFormatting is protected, so reflection raises the event and runs the form's
            // handler on this args object.
            typeof(DataGridView).GetMethod("OnCellFormatting", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(grid, new object[] { e });
            return e.CellStyle;
        }

        static MainForm Loaded(string root, string save)
        {
            var form = new MainForm();
            form.Show();
            form.Controls["openpathtb"].Text = root;
            form.Controls["savepathtb"].Text = save;
            Click(form, "loadbtn");
            return form;
        }

        static void Click(Form form, string button) => ((Button)form.Controls[button]).PerformClick();

        static DataTable Shown(Form form) => (DataTable)((DataGridView)form.Controls["videogv"]).DataSource ?? new DataTable();

        static string Kinds(Form form) => string.Join(",", Shown(form).Rows.Cast<DataRow>().Select(r => (string)r["类型"]).OrderBy(a => a));

        /// <summary>
        /// Single throws unless exactly one row's 文本 ends with the text, so the ___-prefixed title
        /// names must be unique.
        /// </summary>
        static DataRow Row(DataTable dt, string text) => dt.Rows.Cast<DataRow>().Single(r => ((string)r["文本"]).EndsWith(text));

        /// <summary>
        /// For rows title, item, file, title, the first title's following rows are the item and the
        /// file, stopping at the next title.
        /// </summary>
        static DataRow[] Following(DataTable dt, DataRow title) =>
            dt.Rows.Cast<DataRow>().Skip(dt.Rows.IndexOf(title) + 1).TakeWhile(r => (string)r["类型"] != "title").ToArray();

        /// <summary>
        /// Returns null when no private instance field has that name, and a later GetValue or
        /// SetValue call then throws.
        /// </summary>
        static FieldInfo Field(string name) => typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);

        static string NewDir()
        {
            // The GUID in N format gives a 32-hex-digit name that keeps each test's folder apart
            // from the others.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
