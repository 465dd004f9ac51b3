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
                Assert.Equal(0, ((DataGridView)form.Controls["videogv"]).Rows.Count);
            }
        }
    }
}
