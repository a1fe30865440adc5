/*
 * Starts the test app's peerForm, taking its two listening ports from the first two command-line
 * arguments, parsed as integers.
 */
#region

using System;
using System.Windows.Forms;

#endregion

namespace testApp
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            Application.Run(new peerForm(int.Parse(args[0]), int.Parse(args[1])));
        }
    }
}
