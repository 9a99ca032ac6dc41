/*
 * Entry point: enables visual styles and runs the postal search form.
 */
using System;
using System.Windows.Forms;

class argyubin {
    [STAThread]
    static void Main() {
        // コントロールに視覚効果を適用
        Application.EnableVisualStyles();
        // アプリケーションを実行
        Application.Run(new Form01());
    }
}
