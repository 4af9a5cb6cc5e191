/*
 * Prints the program's console messages: usage help, input and header errors, and progress notices
 * for deleting, reading and saving. Each method sets Console.ForegroundColor, writes its text and
 * then calls Console.ResetColor. Because colour is shared console state, the reset keeps it from
 * carrying over into later output. Red marks errors, yellow marks progress or warnings, and green
 * marks completion. The class holds no state, so its methods can be called in any order.
 */
using GemBox.Document;
using System;

namespace PelvaLix
{
    static class Messages
    {
        public static void Missing_parameters() {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine("ERROR: Missing parameters. Here is how this works:");
            // Only the error line is red; the usage text that follows prints in the default
            // colour.
            Console.ResetColor();

            Console.WriteLine("");
            // FriendlyName is the current app domain's name, normally the executable's file name,
            // so the usage line shows the name the program was started under.
            Console.WriteLine($"   {AppDomain.CurrentDomain.FriendlyName} <input_file> <output_file> <font>");
            Console.WriteLine("");

            Console.WriteLine("If <output_file> is missing, <input_file> name will be taken and extension will be set to \"PDF\".");

            Console.WriteLine("Supported output formats are:");
            Console.WriteLine("   Documents: PDF (default), DOCX, DOCM, DOTX, DOTM, HTML, MHTML and RTF.");
            Console.WriteLine("   Images: XPS, PNG, JPEG, GIF, BMP, TIFF and WMP.");

            Console.WriteLine("Default font is \"Courier New\". If you don't have it, you can change that with");
            Console.WriteLine("   the third parameter (font). Use quotation marks around any parameter that includes spaces.");
        }
        public static void Missing_input(string fileIn) {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine("ERROR: File " + fileIn + " does not exist.");
            Console.ResetColor();
        }
        public static void Missing_output() {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("<output_file> parameter is missing, <input_file> name will be taken and extension will be set to \"pdf\".");
            Console.ResetColor();
        }
        /// <summary>
        /// Prints the missing header names in red, then prints requiredHeaders unchanged in the
        /// default colour so it can be copied as a template.
        /// </summary>
        public static void Missing_headers(string requiredHeaders, string missingHeaders) {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine("ERROR: Missing headers: " + missingHeaders);
            Console.ResetColor();
            Console.WriteLine("");
            Console.WriteLine("Input file MUST contain the full header as shown below, followed by report body.");
            Console.WriteLine("For help with creating correct header, you can copy the template below to the top of your input file");
            Console.WriteLine("and fill out desired fields. You can leave empty values, but all lines must be present in header.");
            Console.WriteLine("");
            Console.WriteLine(requiredHeaders);
        }
        public static void Delete_begin(string fileName) {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("   Deleting existing " + fileName);
            Console.ResetColor();
        }
        /// <summary>
        /// Only reports the retry; waitDelete is shown as seconds, so 5 gives "Waiting 5 s before
        /// trying again...". The method itself neither waits nor retries.
        /// </summary>
        public static void Delete_retry(string fileName, string message, int waitDelete) {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine("Failed to delete " + fileName + " file because: " + message);
            // The colour switches mid-message: the failure reason is red and the waiting notice is
            // yellow.
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine(string.Format("   Waiting {0} s before trying again... (or press Ctrl+C to cancel)", waitDelete));
            Console.ResetColor();
        }
        public static void Save_begin(string fileOut) {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("Saving as \"" + fileOut + "\"...");
            Console.ResetColor();
        }
        /// <summary>
        /// The three-space indent, as in Delete_begin, makes these lines read as sub-items under a
        /// heading such as the one Save_begin prints.
        /// </summary>
        public static void Save_current(string currentFileName) {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("   " + currentFileName + "...");
            Console.ResetColor();
        }
        public static void TryOpen(string path) {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("Trying to open " + path + " ...");
            Console.ResetColor();
        }
        public static void Read_begin(string fileIn) {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("Reading " + fileIn + "...");
            Console.ResetColor();
        }
        public static void Done() {
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("All done.");
            Console.ResetColor();
        }
        /// <summary>
        /// Puts a fixed lead-in before text; Program.Main passes an exception's Message here.
        /// </summary>
        public static void Error(string text) {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine("There has been an error: " + text);
            Console.ResetColor();
        }
    }
}
