/*
 * Log overloads turn a tag into message text by looking it up in the Strings resources for
 * Culture, falling back to the tag itself, and optionally fill in one or two parameters.
 * toCallback then writes the line to the log file when one is open. It then either queues the text
 * for the background thread, which batches queued text into single calls of fnCB, or prints it to
 * the console. waitForFinish polls until the queue drains, and close flushes the file and stops
 * the thread.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using DataProtocol.Resource;
using System.Collections.Concurrent;
using System.IO;

namespace DataProtocol {
    public class CLogger {
        /// <summary>
        /// Poll delay in milliseconds, shared by the delivery loop and waitForFinish.
        /// </summary>
        private int CALLBACKINTERVAL = 20;
        /// <summary>
        /// Filled by any thread calling Log and drained by the single background thread, so no lock
        /// is taken around it.
        /// </summary>
        ConcurrentQueue<string> queue = new ConcurrentQueue<string>();
        Thread threadToCallBack;
        /// <summary>
        /// Threshold for the callback path: only levels that compare at or below INFO are queued,
        /// and the rest fall through to the console branch in toCallback.
        /// </summary>
        const E_DEBUG_LEVEL DEBUG_LEVEL = E_DEBUG_LEVEL.INFO;
        cbLogMsg fnCB;
        StringBuilder sb;
        /// <summary>
        /// Null when no log file is in use; toCallback and close check it before writing.
        /// </summary>
        StreamWriter logFile;

        /// <summary>
        /// Runs forever: every CALLBACKINTERVAL ms (20) it drains the whole queue into one string
        /// and hands it to fnCB in a single call, so several Log calls can arrive as one callback
        /// message. A batch whose callback throws is dropped, and delivery goes on.
        /// </summary>
        private void cbLogMsgToCallback() {
            while (true) {
                string t;
                string msgToCallback = string.Empty;
                while (queue.TryDequeue(out t)) {
                    if (t != null) {
                        msgToCallback += t;
                    }
                }
                if (msgToCallback != string.Empty) {
                    try {
                        this.fnCB(msgToCallback);
                    }
                    catch (Exception) {
                    }
                }
                
                Thread.Sleep(CALLBACKINTERVAL);
            }
        }
        public bool EnableLogConsole { get; set; }
   
        virtual public System.Globalization.CultureInfo Culture { get; set; }

        /// <summary>
        /// Returns once the queue is empty and two more intervals have passed, giving the thread
        /// time to hand over the batch it dequeued last.
        /// </summary>
        public void waitForFinish() {
            while (!queue.IsEmpty) {
                Thread.Sleep(CALLBACKINTERVAL);
            }
            Thread.Sleep(2 * CALLBACKINTERVAL);
        }

        void init() {

            // Any exception escaping the loop, such as the abort from close, is swallowed and ends
            // the thread. As a background thread it does not keep the process alive.
            threadToCallBack = new Thread(new ThreadStart(()=> {
                try {
                    cbLogMsgToCallback();
                }
                catch {

                }
            }));
            threadToCallBack.IsBackground = true;
            threadToCallBack.Start();
        }

        public CLogger() {
            fnCB = null;
            sb = new StringBuilder();
            EnableLogConsole = true;
            init();
        }
        /// <summary>
        /// A StreamWriter on an existing path overwrites its contents, while a missing path leaves
        /// logFile null and nothing goes to disk. fnCB stays null, so messages go to the console.
        /// </summary>
        public CLogger(string logfilename):this() {
            if (File.Exists(logfilename)) {
                logFile = new StreamWriter(logfilename);
            } else {
                logFile = null;
            }
        }
        public void close() {
            if (logFile != null && logFile.BaseStream !=null) {
                logFile.Flush();
                logFile.Close();
            }
            // The background thread is started by every constructor; close stops it.
            threadToCallBack.Abort();
        }
        public CLogger(cbLogMsg _callbackFunction) {
            fnCB = _callbackFunction;
            init();
        }

        public CLogger(cbLogMsg _callbackFunction, bool enableConsole)
            : this(_callbackFunction)
        {
            EnableLogConsole = enableConsole;
        }

        /// <summary>
        /// Chains through the two-argument constructor with console output off, so text that is not
        /// queued reaches only the file, if one was opened.
        /// </summary>
        public CLogger(cbLogMsg _callbackFunction, string logfilename):this(_callbackFunction, false) {
            if (File.Exists(logfilename)) {
                logFile = new StreamWriter(logfilename);
            } else {
                logFile = null;
            }
        }

        public void setCallback(cbLogMsg _callbackFunction) {
            // Waiting first lets text already queued reach the previous callback before fnCB is
            // replaced.
            this.waitForFinish();
            fnCB = _callbackFunction;
        }

        void toCallback(string _who, string _msg, E_DEBUG_LEVEL _debugLevel) {
            toCallback(_who, _msg, _debugLevel, true);
        }
        void toCallback(string _who, string _msg, E_DEBUG_LEVEL _debugLevel, bool _NewLine) {
            if (logFile !=null && logFile.BaseStream !=null) {
                logFile.WriteLine(_who + ": " + _msg);
            }
            // Text is queued only when a callback is set and the level passes; otherwise,
            // including when no callback exists, it goes to the console if enabled. The file line
            // above is written in every case.
            if (fnCB != null && _debugLevel <= DEBUG_LEVEL) {
                if (_NewLine) {
                    // The newline is prepended rather than appended because queued pieces are
                    // concatenated into one callback string; the callback gets the message without
                    // the _who prefix.
                    this.queue.Enqueue("\n" + _msg);
                } else {
                    this.queue.Enqueue(_msg);
                }
            } else {
                if (EnableLogConsole) {
                    if (_NewLine) {
                        Console.WriteLine(_who + ": " + _msg);
                    } else {
                        Console.Write(_who + ": " + _msg);
                    }
                }
                               
            }
        }

        public void Log(object _Who, string _tag) {
            Log(_Who, _tag, E_DEBUG_LEVEL.INFO, true);
        }
        public void Log(object _Who, string _tag, bool _NewLine) {
            Log(_Who, _tag, E_DEBUG_LEVEL.INFO, _NewLine);
        }

        public void Log(object _Who, string _tag, E_DEBUG_LEVEL debugLevel) {
            Log(_Who, _tag, debugLevel, true);
        }

        public void Log(object _Who, string _tag, E_DEBUG_LEVEL debugLevel, bool _NewLine) {
            // Only the last dot-separated part of _Who's text is kept, e.g.
            // "DataProtocol.Updater.MemoryMap" gives "MemoryMap".
            string device = _Who.ToString().Split('.').Last();
            // A null Culture makes the resource manager use the current UI culture.
            string logMsg = Strings.ResourceManager.GetString(_tag, Culture);
            if (logMsg == null) {
                logMsg = _tag;
            }
            this.toCallback(device, logMsg, debugLevel, _NewLine);

        }

        public void Log(object _Who, string _tag, string _p1 ) {
            Log(_Who, _tag, _p1, E_DEBUG_LEVEL.INFO);
        }
        public void Log(object _Who, string _tag, string _p1, E_DEBUG_LEVEL debugLevel) {
            string device = _Who.ToString().Split('.').Last();
            StringBuilder sb = new StringBuilder();
            string logMsg = Strings.ResourceManager.GetString(_tag, Culture);
            if (logMsg == null) {
                logMsg = _tag;
            }
            // Without a {0} placeholder the parameter is appended with no separator, e.g. text
            // "Port" and p1 "COM3" give "PortCOM3".
            if (logMsg.Contains("{0}")) {
                sb.AppendFormat(logMsg, _p1);
            } else {
                sb.Append(logMsg);
                sb.Append(_p1);
            }
            this.toCallback(device, sb.ToString(), debugLevel);
            
        }

        public void Log(object _Who, string _tag, string _p1, string _p2) {
            Log(_Who, _tag, _p1, _p2, E_DEBUG_LEVEL.INFO);
        }
        public void Log(object _Who, string _tag, string _p1, string _p2,E_DEBUG_LEVEL debugLevel) {
            string device = _Who.ToString().Split('.').Last();
            StringBuilder sb = new StringBuilder();
            string logMsg = Strings.ResourceManager.GetString(_tag, Culture);
           if (logMsg == null) {
                logMsg = _tag;
            }
            // Formatting needs both placeholders; a text holding only {0} keeps it literally, with
            // both parameters appended after it.
            if (logMsg.Contains("{0}") && logMsg.Contains("{1}")) {
                sb.AppendFormat(logMsg, _p1, _p2);
            } else {
                sb.Append(logMsg); sb.Append(_p1);  sb.Append(_p2);
            }
            this.toCallback(device, sb.ToString(), debugLevel);

        }
    }
}
