using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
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
                Assert.Equal(0, Shown(form).Rows.Count);
            }
        }

        [Fact]
        public void SelectPutsTheChosenFolderIntoItsBox()
        {
            using (var form = new MainForm())
            {
                form.Show();
                foreach (var row in new[] { new[] { "openpathfbd", "selectpathbtn", "openpathtb" }, new[] { "savepathfbd", "selectsavepathbtn", "savepathtb" } })
                {
                    string dir = NewDir();
                    var fbd = (FolderBrowserDialog)Field(row[0]).GetValue(form);
                    var timer = new Timer { Interval = 200 };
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
                    for (int i = 0; i < 100 && (!File.Exists(log) || File.ReadAllLines(log).Length < 2); i++)
                        System.Threading.Thread.Sleep(50);
                    Assert.Equal(new[] { "/源", "/存" }.OrderBy(a => a), File.ReadAllLines(log).OrderBy(a => a));
                }
            }
            finally
            {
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
                Assert.Equal(new[] { "title", "item", "file", "title", "item", "file", "file" }.OrderBy(a => a), dt.Rows.Cast<DataRow>().Select(r => (string)r["类型"]).OrderBy(a => a));
                DataRow dash = Row(dt, "___标题一"), blv = Row(dt, "___标题二");
                Assert.Matches(@"^\(0[01]\)_av1___标题一$", (string)dash["文本"]);
                Assert.Matches(@"^\(0[01]\)_av2___标题二$", (string)blv["文本"]);
                Assert.Equal(Path.Combine(save, (string)dash["文本"], dash["文本"] + ".jpg"), dash["Logo路径"]);
                Assert.Equal("http://127.0.0.1/1.jpg", dash["Logo地址"]);

                DataRow[] rows = Following(dt, dash);
                Assert.Equal(new[] { "(001)_第一部分", "video.m4s" }, rows.Select(r => (string)r["文本"]));
                Assert.Equal(new[] { "预备", "" }, rows.Select(r => (string)r["处理状态"]));
                string part = Path.Combine(root, "av1", "c_1", "80");
                Assert.Equal(Path.Combine(part, "video.m4s"), rows[0]["源视频路径"]);
                Assert.Equal(Path.Combine(part, "audio.m4s"), rows[0]["源音频路径"]);
                Assert.Equal(Path.Combine(save, (string)dash["文本"], "(001)_第一部分.mp4"), rows[0]["源视频路径保存"]);

                rows = Following(dt, blv);
                Assert.Equal(new[] { "(001)_第二集", "2.blv", "10.blv" }, rows.Select(r => (string)r["文本"]));
                Assert.Equal(new[] { "blv", "blv", "blv" }, rows.Select(r => (string)r["源视频类型"]));
                Assert.Equal(Path.Combine(root, "av2", "c_1", "lua.flv.80", "2.blv"), rows[0]["源视频路径"]);
                Assert.Equal(Path.Combine(save, (string)blv["文本"], "(001)_第二集.mp4"), rows[0]["源视频路径保存"]);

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
                Assert.Equal("title,title", Kinds(form));
                Click(form, "expandbtn");
                Assert.Equal("file,file,file,item,item,title,title", Kinds(form));
                Click(form, "filecollapsebtn");
                Assert.Equal("item,item,title,title", Kinds(form));
                Click(form, "fileexpandbtn");
                Assert.Equal("file,file,file,item,item,title,title", Kinds(form));

                var grid = (DataGridView)form.Controls["videogv"];
                int title = Shown(form).Rows.IndexOf(Row(Shown(form), "___标题一"));
                MethodInfo click = typeof(DataGridView).GetMethod("OnCellContentClick", BindingFlags.NonPublic | BindingFlags.Instance);
                click.Invoke(grid, new object[] { new DataGridViewCellEventArgs(6, title) });
                Assert.Equal("file,file,item,title,title", Kinds(form));
                Assert.Equal("collapse", Row(Shown(form), "___标题一")["按钮类型"]);
                click.Invoke(grid, new object[] { new DataGridViewCellEventArgs(6, title) });
                Assert.Equal("file,file,file,item,item,title,title", Kinds(form));
            }
        }

        // <root>/av1: one DASH part; <root>/av2: one part of two .blv segments, named so that only number order puts 2 before 10
        static void Tree(string root)
        {
            Part(root, "av1", "{\"media_type\":2,\"title\":\"标题一\",\"cover\":\"http://127.0.0.1/1.jpg\",\"page_data\":{\"part\":\"第一部分\"}}", "80", "video.m4s", "audio.m4s");
            Part(root, "av2", "{\"media_type\":1,\"title\":\"标题二\",\"cover\":\"http://127.0.0.1/2.jpg\",\"ep\":{\"index_title\":\"第二集\"}}", "lua.flv.80", "10.blv", "2.blv");
        }

        static void Part(string root, string video, string json, string sub, params string[] files)
        {
            string dir = Path.Combine(root, video, "c_1", sub);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(root, video, "c_1", "entry.json"), json);
            foreach (string file in files)
                File.WriteAllBytes(Path.Combine(dir, file), new byte[0]);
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

        static DataRow Row(DataTable dt, string text) => dt.Rows.Cast<DataRow>().Single(r => ((string)r["文本"]).EndsWith(text));

        static DataRow[] Following(DataTable dt, DataRow title) =>
            dt.Rows.Cast<DataRow>().Skip(dt.Rows.IndexOf(title) + 1).TakeWhile(r => (string)r["类型"] != "title").ToArray();

        static FieldInfo Field(string name) => typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);

        static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
