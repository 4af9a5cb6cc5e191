/*
 * Builds a Report from the arguments, saves it if IsDone is true, and prints any exception through
 * Messages.Error.
 */
using System;
using System.IO;
using GemBox.Document;
using GemBox.Document.Tables;

namespace PelvaLix
{
    class Program
    {
        static void Main(string[] args) {
            Console.WriteLine("");
            try {
                Report report = new Report(args);
                if (report.IsDone) {
                    report.Save();
                }
            }
            catch (Exception ex) {
                Messages.Error(ex.Message);

                // Rethrows only if a matching .pdb exists in the working directory; for example,
                // app.exe gives app.pdb.
                if (File.Exists(AppDomain.CurrentDomain.FriendlyName.Substring(0, AppDomain.CurrentDomain.FriendlyName.LastIndexOf('.')) + ".pdb")) {
                    throw;
                }
            }
            Console.WriteLine("");
        }
    }
}
