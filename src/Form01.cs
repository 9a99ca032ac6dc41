/*
 * A postal lookup tool in one window. The first line of a multiline text box becomes a
 * parameterized query against a dBASE table, read through the Jet OLE DB provider. The matching
 * rows then replace the box's text below that line. The connection is opened in the constructor
 * from the executable's folder and stays open until the form closes. The same text box is loaded
 * and saved as Shift-JIS and printed page by page, where print01 prepares a reader and a format
 * that pd01_Print consumes on each page. Window bounds are restored from argtemp01.xml at start
 * and written back on close.
 */
using System;
using System.IO;
using System.Data;
using System.Drawing;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Data.OleDb;
using System.Drawing.Printing;

/// <summary>
/// Window bounds kept as XML between runs; the fields are public because XmlSerializer reads and
/// writes only public members.
/// </summary>
public class data01 {
  public int top01;
  public int left01;
  public int width01;
  public int height01;
}

class Form01 : Form
{
    TextBox textBox01;
    StringReader rs01;
    StringFormat sf01;

    OleDbConnection conn01;
    string queryString01;
    OleDbCommand command01;
    OleDbDataReader reader01;

    string editFile00 = "*.txt";
    /// <summary>
    /// Holds the four-character prefecture names; search01 checks the input's first four characters
    /// against it.
    /// </summary>
    string ken01 = "神奈川県和歌山県鹿児島県";
    /// <summary>
    /// Three-character names, split across ken02 and ken03; search01 checks the input's first three
    /// characters against both.
    /// </summary>
    string ken02 = "北海道青森県岩手県宮城県秋田県山形県福島県茨城県栃木県群馬県埼玉県千葉県東京都新潟県富山県石川県福井県山梨県長野県岐阜県静岡県愛知県";
    string ken03 = "三重県滋賀県京都府大阪府兵庫県奈良県鳥取県島根県岡山県広島県山口県徳島県香川県愛媛県高知県福岡県佐賀県長崎県熊本県大分県宮崎県沖縄県";

    string editFile01 = "*.dbf";

    Font font01 =new Font("ＭＳ 明朝", 10, FontStyle.Regular);

    public Form01() {
        // 位置の設定
        StartPosition = FormStartPosition.Manual;
        Directory.SetCurrentDirectory(Application.StartupPath);
        // Without a saved file, the window opens at left 20, top 40, with a size of 640 by 480.
        if (File.Exists ("argtemp01.xml")) {
            XmlSerializer serializer = new XmlSerializer(typeof(data01));
            FileStream fs = new FileStream("argtemp01.xml", FileMode.Open);
            data01 dt = (data01)serializer.Deserialize(fs);
            fs.Close();
            Left   = dt.left01;
            Top    = dt.top01;
            Width  = dt.width01;
            Height = dt.height01;
        } else {
            Left   = 20;
            Top    = 40;
            Width  = 640;
            Height = 480;
        }
        if (File.Exists("icon01.ico")) {
            Icon = new Icon("icon01.ico");
        }
        ShowIcon = false;
        Text = "郵便番号検索（1行目に検索項目を入力する）";
        BackColor = Color.White;

        //メニューの設定
        MenuItem shita01_00 = new MenuItem("検索(&F)", new EventHandler(search01), Shortcut.CtrlF);
        MenuItem shita01_01 = new MenuItem("読み込み(&O)", new EventHandler(read01), Shortcut.CtrlO);
        MenuItem shita01_02 = new MenuItem("名前を付けて保存(&A)...", new EventHandler(save01), Shortcut.CtrlA);
        MenuItem shita01_03 = new MenuItem("-");
        MenuItem shita01_04 = new MenuItem("印刷(&P)", new EventHandler(print01), Shortcut.CtrlP);
        MenuItem shita01_05 = new MenuItem("-");
        // No Ctrl+X shortcut: the menu would take the key before the text box, which cuts with it.
        MenuItem shita01_06 = new MenuItem("終了(&X)", new EventHandler(end_Click));

        MenuItem men01 = new MenuItem("ファイル(&F)");
        men01.MenuItems.Add(shita01_00);
        men01.MenuItems.Add(shita01_01);
        men01.MenuItems.Add(shita01_02);
        men01.MenuItems.Add(shita01_03);
        men01.MenuItems.Add(shita01_04);
        men01.MenuItems.Add(shita01_05);
        men01.MenuItems.Add(shita01_06);

        MainMenu menu01 = new MainMenu();
        menu01.MenuItems.Add(men01);
        Menu = menu01;

        // テキストボックスの設定
        textBox01 = new TextBox();
        textBox01.Dock = DockStyle.Fill;
        textBox01.ForeColor = Color.FromArgb(0, 0, 180);
        textBox01.ScrollBars = ScrollBars.Both;
        textBox01.Multiline = true;
        textBox01.WordWrap = false;
        textBox01.GotFocus += new EventHandler(enter01);
        textBox01.Font = new Font("Meiryo UI", 12, FontStyle.Regular);

        // 描画先コントロールをクライアント領域に追加する
        this.Controls.Add(textBox01);

        editFile01 = "argyubin.dbf";
        editFile01 = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + editFile01;
        // Jet's dBASE driver takes a folder as its data source, so each .dbf file in it is a table
        // named by its file name, which search01 uses in its FROM clause.
        conn01 = new OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + Path.GetDirectoryName(editFile01) + ";Extended Properties=dBASE IV;");
        conn01.Open();
        FormClosing += new FormClosingEventHandler(Form01_FormClosing);
    }
    
    void enter01(object s, EventArgs e) {
        // Puts the caret at the start with nothing selected each time the box gains focus.
        textBox01.Select(0, 0);
    }
    void search01(object s, EventArgs e) {
        int i, j, k;
        int counter=0;
        string str, str1;
        string str11="";
        string str21="";
        string str3;
        string prm01 = null;
        string prm02 = null;

        // 検索用文字列の作成
        str = textBox01.Text;
        // Only the first line is the search term; the results later replace everything after it,
        // and the term is kept on top.
        i = str.IndexOf("\r\n");
        if (i >= 0) {
            str = str.Substring(0, i);
        }
        str1 = str + "\r\n";
        if (str != "") {
        try {
            // A leading digit selects a prefix match on data1; for example "100" becomes the
            // pattern "100%".
            if (str[0] >= '0' && str[0] <= '9') {
                queryString01 = "SELECT TOP 300 data1,data3 FROM " + Path.GetFileName(editFile01) + " where data1 like ? order by data1";
                prm01 = str + "%";
            } else {
                j = str.Length;
                if (j >= 5) {
                    str11 = str.Substring(0, 4);
                }
                if (j >= 4) {
                    str21 = str.Substring(0, 3);
                }
                // Example: "東京都港区" has five characters, so str11 is "東京都港", which is not in ken01.
                // str21 is "東京都", which is in ken02, giving data2 like "東京都%" and data3 like
                // "%港区%".
                if ((str11 != "") && (ken01.IndexOf(str11) >= 0)) {
                    str3 = str.Substring(4,j-4);
                    if (str3.Length > 0 ) {
                    queryString01 = "SELECT TOP 300 data1,data3 FROM " + Path.GetFileName(editFile01) + " where data2 like ? and data3 like ? order by data1";
                    prm01 = str11 + "%";
                    prm02 = "%" + str3 + "%";
                    }
                } else if ((str21 != "") && ((ken02.IndexOf(str21) >= 0)||(ken03.IndexOf(str21) >= 0))) {
                    str3 = str.Substring(3, j - 3);
                    if (str3.Length > 0) {
                        queryString01 = "SELECT TOP 300 data1,data3 FROM " + Path.GetFileName(editFile01) + " where data2 like ? and data3 like ? order by data1";
                        prm01 = str21 + "%";
                        prm02 = "%" + str3 + "%";
                    }
                } else {
                    // Input with no recognised prefecture at its start is matched anywhere in
                    // data3.
                    queryString01 = "SELECT TOP 300 data1,data3 FROM " + Path.GetFileName(editFile01) + " where data3 like ? order by data1";
                    prm01 = "%" + str + "%";
                }
            }

            command01 = new OleDbCommand(queryString01, conn01);
            // OleDb parameters are bound by position, so prm01 must be added before prm02 to line
            // up with the ? marks in order.
            if (prm01 != null) {
                command01.Parameters.AddWithValue("?", prm01);
            }
            if (prm02 != null) {
                command01.Parameters.AddWithValue("?", prm02);
            }
            reader01 = command01.ExecuteReader();
            while (reader01.Read()) {
                // Each column but the last is followed by a space, and the last column ends the
                // line.
                for (k = 0; k < reader01.FieldCount - 1; k++) {
                    str1 += reader01[k] + " ";
                }
                str1 += reader01[k] + "\r\n";
                ++counter;
                // Output stops at 300 rows from the query, or as soon as the text reaches 20000
                // characters, whichever comes first.
                if (str1.Length >= 20000) { break;}
                
            }
            // The reader and command are released, so no cursor stays open on conn01.
            reader01.Close();
            command01.Dispose();
        } 
        catch (Exception ex) {
            // A failed query puts the error message in the output instead of rows, and the count
            // line still follows.
            str1 += ex.Message+"\r\n";
            }
        
        }

        // The counter stays zero when the first line is empty, so the box then shows only the
        // total line.
        str1 = str1+"計 "+counter+" 件\r\n";
        // 出力
        textBox01.Text = str1;
    }

    void read01(object s, EventArgs e) {
        // ファイル属入力ダイアログ（開くファイル）
        OpenFileDialog openFileDlg = new OpenFileDialog();
        openFileDlg.Filter = "テキストファイル(*.txt)|*.txt|すべてのファイル(*.*)|*.*";
        openFileDlg.FileName = editFile00;
        if (openFileDlg.ShowDialog() == DialogResult.OK) {
            // Files are read and written as Shift-JIS; editFile00 keeps the last path as the
            // default for the next dialog.
            textBox01.Text = File.ReadAllText(openFileDlg.FileName, System.Text.Encoding.GetEncoding("shift_jis"));
            editFile00 = openFileDlg.FileName;
        }
    }
    void save01(object s, EventArgs e) {
        // ファイル属入力ダイアログ（ファイルを名前を付けて保存）
        SaveFileDialog saveFileDlg = new SaveFileDialog();
        saveFileDlg.Filter = "テキストファイル(*.txt)|*.txt|すべてのファイル(*.*)|*.*";
        saveFileDlg.FileName = editFile00;
        if (saveFileDlg.ShowDialog() == DialogResult.OK) {
            File.WriteAllText(saveFileDlg.FileName, textBox01.Text, System.Text.Encoding.GetEncoding("shift_jis"));
            editFile00 = saveFileDlg.FileName;
        }
    }
    void print01(object s, EventArgs e) {
        // 印刷ドキュメントを作成する
        PrintDocument pd01 = new PrintDocument();
        pd01.PrintPage += new PrintPageEventHandler(pd01_Print);
        // 印刷ダイアログを作成する
        PrintDialog newJob = new PrintDialog();
        newJob.Document = pd01;
        // 印刷ダイアログを表示する
        if (newJob.ShowDialog() == DialogResult.OK) {
            // The reader and the format are fields because pd01_Print runs once per page and must
            // continue where the previous page stopped.
            rs01 = new StringReader(textBox01.Text);
            sf01 = new StringFormat();
            pd01.Print();
        }
    }
    void pd01_Print(object s, PrintPageEventArgs e) {
        int y, i;
        y = e.MarginBounds.Top;
        // 出力する行数、最大48行
        for (i = 1; rs01.Peek() > -1 && i <= 48; i++) {
            e.Graphics.DrawString(rs01.ReadLine(), font01, Brushes.Black, e.MarginBounds.Left, y, sf01);
            y += 20;
        }
        // 印刷データがあればtrue、なければfalse
        if (rs01.Peek() > -1) {
            e.HasMorePages = true;
        } else {
            e.HasMorePages = false;
            // Released only after the last page, since every earlier page still reads from them.
            rs01.Dispose();
            sf01.Dispose();
        }
    }
    
    void end_Click (object s, EventArgs e) {
        Close();
    }

    void Form01_FormClosing(object sender, FormClosingEventArgs e) {
        // The connection is closed first. Then the current bounds are saved for the next start; a
        // minimized window reports off-screen bounds, so the bounds it is restored to are saved.
        conn01.Close();
        data01 dt = new data01 ();
        Rectangle rc01 = (WindowState == FormWindowState.Minimized) ? RestoreBounds : Bounds;
        dt.top01    = rc01.Top;
        dt.left01   = rc01.Left;
        dt.width01  = rc01.Width;
        dt.height01 = rc01.Height;
        XmlSerializer serializer = new XmlSerializer (typeof (data01));
        FileStream fs = new FileStream ("argtemp01.xml", FileMode.Create);
        serializer.Serialize(fs, dt);
        fs.Close();
    }
}
