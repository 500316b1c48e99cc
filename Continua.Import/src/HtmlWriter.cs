/*
 * Appends formatted lines to an HTML instructions file, writing a style block and heading first
 * whenever the file is missing or empty. The path is set through SetHtmlPath; with no path set, as
 * after the parameterless constructor, every write is silently skipped. The file is reopened and
 * closed for each line.
 */
using System.IO;
using System;
using Alphaleonis.Win32.Filesystem;

namespace Continua.Import
{
    public class HtmlWriter
    {
        public string HtmlPath { get; private set; }

        public HtmlWriter(string htmlPath) { SetHtmlPath(htmlPath); }
        /// <summary>
        /// Leaves HtmlPath null until SetHtmlPath is given a non-empty path.
        /// </summary>
        public HtmlWriter() { }

        public void WriteLine(string message, params object[] arg)
        {
            // An empty message is dropped as well, so no header is written for it either.
            if (String.IsNullOrEmpty(HtmlPath) || String.IsNullOrEmpty(message))
            {
                return;
            }

            var writeFormatting = false;
            // The check runs before the StreamWriter opens because opening in append mode creates
            // the file and would make it look present; an existing zero-length file also gets the
            // header.
            if (!Alphaleonis.Win32.Filesystem.File.Exists(HtmlPath) || new Alphaleonis.Win32.Filesystem.FileInfo(HtmlPath).Length == 0)
            {
                writeFormatting = true;
            }

            // Opened in append mode, so earlier content, including lines from any other writer
            // using the same path, is kept.
            using (var sw = new StreamWriter(HtmlPath, true))
            {
                if (sw != null)
                {
                    if (writeFormatting)
                    {
                        // Written once per file so the style rules and title come before every
                        // message line.
                        sw.WriteLine(@"                           
                            <head>                          
                                <style>
                                    html
                                    {
	                                    margin: 0;
	                                    padding: 0em;
	                                    color: #2D2D2D;
	                                    font-family: Frutiger, 'Frutiger Linotype' , Univers, Calibri, 'Gill Sans' , 'Gill Sans MT' , 'Myriad Pro' , Myriad, 'DejaVu Sans Condensed' , 'Liberation Sans' , 'Nimbus Sans L' , Tahoma, Geneva, 'Helvetica Neue' , Helvetica, Arial, sans-serif;
	                                    font-size: 13px;
                                    }
                                    body
                                    {
                                        margin:0;
                                        width:100%;
                                    }
                                    h1 { font-size:1.5em; background-color:#0071c5; color:White; font-weight:normal; padding:0.3em 1em; }
                                    h1.docHeader { font-size:2em;}
                                    h1.beginImport {background-color:transparent; color:Black;}
                                    h2{ font-size:1.2em; margin:1em 1.5em;  border-bottom:1px solid #AAA; }
                                    p { padding-left:2em; }
                                </style>
                            </head>
                            <h1 class=""docHeader"">Continua Import Configuration Instructions</h1>
                            <h2>This document contains information on successfully configuring your imported Continua configurations. Some additional steps are required to successfully run builds on these configurations.</h2>
                        ");
                    }

                    // message is always treated as a composite format string, even with no
                    // arguments, so literal braces in it must be doubled or the call throws
                    // FormatException.
                    sw.WriteLine(message, arg);
                }
            }
        }

        public string SetHtmlPath(string htmlPath)
        {
            // A null or empty path keeps the previous path, and the missing directory is created
            // before the path is stored; a bare file name has none and goes in the working directory.
            if (!String.IsNullOrEmpty(htmlPath))
            {
                if (!String.IsNullOrEmpty(Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(htmlPath)) && !Alphaleonis.Win32.Filesystem.Directory.Exists(Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(htmlPath)))
                {
                    Alphaleonis.Win32.Filesystem.Directory.CreateDirectory(Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(htmlPath));
                }
                HtmlPath = htmlPath;
            }

            return HtmlPath;
        }
    }
}
