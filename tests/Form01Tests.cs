/*
 * Drives Form01 by reflection: it reads private fields, calls the menu handlers directly, and
 * checks the text box or the files they write. Handlers that open a common dialog need Answer
 * called first, because the handler call returns only after the dialog closes, so the timer must
 * already be running. The print test depends on a PDF folder, and the exit test on a settings file
 * in the startup folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// All tests are in one class, so xunit runs them one after another: WinForms has one display.
public class Form01Tests
{
    static readonly Encoding sjis = Encoding.GetEncoding("shift_jis");

    /// <summary>
    /// GetField returns null for an unknown name, so a wrong name fails here with
    /// NullReferenceException.
    /// </summary>
    static object Field(Form01 form, string name) {
        return typeof(Form01).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    // Calls a handler as its menu item does.
    static void Menu(Form01 form, string handler) {
        typeof(Form01).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty });
    }

    static TextBox Box(Form01 form) {
        return (TextBox)Field(form, "textBox01");
    }

    /// <summary>
    /// The second line stands for an earlier result; the expected lists leave it out, so search01
    /// must replace it.
    /// </summary>
    static string[] Search(Form01 form, string term) {
        Box(form).Text = term + "\r\n前の結果";
        Menu(form, "search01");
        // Skip(1) drops the term line, and empty lines are removed so that a trailing line break
        // adds no entry.
        return Box(form).Text.Split(new[] { "\r\n" }, StringSplitOptions.None).Skip(1).Where(l => l != "").ToArray();
    }

    // Answers the next common dialog: fills its file name, if one is given, and presses its AcceptButton.
    static void Answer(string fileName) {
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 300 };
        timer.Tick += (s, e) => {
            // Until an open form with an AcceptButton appears, the tick returns and the timer
            // keeps polling every 300 ms.
            Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.AcceptButton != null);
            if (dialog == null) {
                return;
            }
            // The timer is stopped before the click so that only this one dialog is answered.
            timer.Stop();
            if (fileName != null) {
                // Looks one level into each control for the editable combo box, which holds the
                // file name.
                ComboBox name = dialog.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(c.Controls.Cast<Control>()))
                    .OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown);
                name.Text = fileName;
            }
            ((Button)dialog.AcceptButton).PerformClick();
        };
        timer.Start();
    }

    [Fact]
    public void Search_lists_the_codes_that_start_with_the_term() {
        // Eight codes come back in code order, followed by the total line.
        Assert.Equal(new[] {
            "1000000 東京都千代田区", "1000001 東京都千代田区千代田", "1000002 東京都千代田区皇居外苑",
            "1000004 東京都千代田区大手町（次のビルを除く）", "1000005 東京都千代田区丸の内（次のビルを除く）",
            "1000006 東京都千代田区有楽町", "1000011 東京都千代田区内幸町", "1000014 東京都千代田区永田町（次のビルを除く）",
            "計 8 件" }, Search(new Form01(), "100"));
    }

    /// <summary>
    /// "府中" also finds the Hiroshima entry, so the term need not start at the prefecture; an empty
    /// term gives only "計 0 件".
    /// </summary>
    [Theory]
    [InlineData("神奈川県横浜", "2200000 神奈川県横浜市西区|2310000 神奈川県横浜市中区|2310002 神奈川県横浜市中区海岸通|2310023 神奈川県横浜市中区山下町|計 4 件")]
    [InlineData("東京都府中", "1830000 東京都府中市|1830001 東京都府中市浅間町|計 2 件")]
    [InlineData("府中", "1830000 東京都府中市|1830001 東京都府中市浅間町|7260000 広島県府中市|計 3 件")]
    [InlineData("", "計 0 件")]
    public void Search_matches_the_prefecture_and_the_address(string term, string lines) {
        Assert.Equal(lines.Split('|'), Search(new Form01(), term));
    }

    [Fact]
    public void Search_shows_the_error_when_the_table_is_missing() {
        Form01 form = new Form01();
        FieldInfo file = typeof(Form01).GetField("editFile01", BindingFlags.NonPublic | BindingFlags.Instance);
        // Points the table at a missing file in the same folder; the error line must name it, and
        // the total line still follows.
        file.SetValue(form, Path.GetDirectoryName((string)file.GetValue(form)) + "\\nothere.dbf");
        string[] lines = Search(form, "100");
        Assert.Equal(2, lines.Length);
        Assert.Contains("nothere.dbf", lines[0]);
        Assert.Equal("計 0 件", lines[1]);
    }

    [Fact]
    public void Read_loads_a_Shift_JIS_file() {
        string path = Path.Combine(Path.GetTempPath(), "argyubin-read.txt");
        File.WriteAllBytes(path, sjis.GetBytes("神奈川県横浜\r\n計 0 件\r\n"));
        Form01 form = new Form01();
        Answer(path);
        Menu(form, "read01");
        Assert.Equal("神奈川県横浜\r\n計 0 件\r\n", Box(form).Text);
    }

    [Fact]
    public void Save_writes_the_text_as_Shift_JIS() {
        string path = Path.Combine(Path.GetTempPath(), "argyubin-save.txt");
        // The file is deleted first so that a file left by an earlier run cannot pass the test.
        File.Delete(path);
        Form01 form = new Form01();
        Box(form).Text = "東京都府中\r\n1830000 東京都府中市\r\n";
        Answer(path);
        Menu(form, "save01");
        Assert.Equal(sjis.GetBytes("東京都府中\r\n1830000 東京都府中市\r\n"), File.ReadAllBytes(path));
    }

    // Needs the default printer to be the CUPS PDF printer that README.md sets up.
    [Fact]
    public void Print_makes_a_page_for_every_48_lines() {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
        DateTime start = DateTime.Now.AddSeconds(-1);
        Form01 form = new Form01();
        // 100 lines at 48 per page give pages of 48, 48 and 4, which is 3 pages.
        Box(form).Text = string.Join("\r\n", Enumerable.Range(1, 100));
        Answer(null);
        Menu(form, "print01");
        // Polls about every half second for roughly a minute, and waits one more second once the
        // file is found. The regex counts Page objects and skips the Pages tree node.
        for (int wait = 0; wait < 120; wait++) {
            FileInfo pdf = Directory.Exists(folder) ? new DirectoryInfo(folder).GetFiles("*.pdf")
                .FirstOrDefault(f => f.LastWriteTime >= start && f.Length > 0) : null;
            if (pdf != null) {
                Thread.Sleep(1000);
                string text = Encoding.ASCII.GetString(File.ReadAllBytes(pdf.FullName));
                Assert.Equal(3, Regex.Matches(text, @"/Type\s*/Page(?!s)").Count);
                return;
            }
            Thread.Sleep(500);
        }
        Assert.True(false, "no PDF in " + folder);
    }

    [Fact]
    public void Exit_keeps_the_bounds_for_the_next_start() {
        Directory.SetCurrentDirectory(Application.StartupPath);
        // Without the settings file, the form starts at the default bounds checked next.
        File.Delete("argtemp01.xml");
        Form01 form = new Form01();
        Assert.Equal(new System.Drawing.Rectangle(20, 40, 640, 480), form.Bounds);
        form.Show();
        form.Bounds = new System.Drawing.Rectangle(60, 80, 500, 400);
        Menu(form, "end_Click");
        Assert.Equal(new System.Drawing.Rectangle(60, 80, 500, 400), new Form01().Bounds);
    }

    [Fact]
    public void Ctrl_X_in_the_text_box_does_not_exit() {
        Form01 form = new Form01();
        form.Show();
        TextBox box = Box(form);
        box.Text = "100\r\n計 0 件";
        box.Select(0, 3);
        // 0x100 is WM_KEYDOWN; ProcessCmdKey gets Ctrl+X straight, as the box would get it from
        // the keyboard.
        object[] args = { Message.Create(box.Handle, 0x100, (IntPtr)Keys.X, IntPtr.Zero), Keys.Control | Keys.X };
        typeof(TextBox).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(box, args);
        Assert.False(form.IsDisposed);
    }
}
