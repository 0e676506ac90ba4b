/*
 * Entry point: enables visual styles and runs a GameForm on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace BengYiBeng
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new GameForm());
        }
    }
}
