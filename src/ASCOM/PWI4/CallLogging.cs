/*
 * Wraps each driver call so its name, arguments, return value and any exception are written to a
 * Logger, with optional rate limiting per called member. The public LogCall overloads read the
 * calling member from the stack, then pass to a private LogCall that asks the RateLimiter for that
 * member's RateLimitInfo. Only the logging changes with the limit state; the wrapped delegate
 * always runs. When limiting begins, the call's log line is written with a marker so Logger
 * records a file position followed by blank padding, and each later dropped call rewrites that
 * spot with a running count of dropped messages.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using PWLib;
using PWLib.Maths;

namespace ASCOM.PWI4
{
    /// <summary>
    /// Owns one RateLimiter shared by every category. Limiting stays off until its fields are set
    /// through the RateLimiter property.
    /// </summary>
    class CallLogger
    {
        private Logger _log;

        /// <summary>
        /// Settings changed here reach each category on its next call, because ForCategory copies
        /// them into the category's RateLimitInfo on every lookup.
        /// </summary>
        public RateLimiter RateLimiter
        {
            get
            {
                return _rateLimiter;
            }
        }

        private RateLimiter _rateLimiter = new RateLimiter();

        public CallLogger(Logger logger)
        {
            _log = logger;
        }

        /// <summary>
        /// Must be called straight from the member being logged. GetCallerInfo reads stack frame 2,
        /// which is the caller of this overload, so going through another helper would log the
        /// helper's name instead.
        /// </summary>
        public void LogCall(System.Action action)
        {
            CallerInfo callerInfo = GetCallerInfo();
            LogCall(
                callerInfo.CallerCategory,
                callerInfo.FullCallerName,
                action);
        }

        /// <summary>
        /// arg1 is the setter value or method argument shown in the log line, for example the value
        /// of a property being set.
        /// </summary>
        public void LogCall(object arg1, System.Action action)
        {
            CallerInfo callerInfo = GetCallerInfo(arg1);
            LogCall(
                callerInfo.CallerCategory,
                callerInfo.FullCallerName,
                action);
        }

        public void LogCall(object arg1, object arg2, System.Action action)
        {
            CallerInfo callerInfo = GetCallerInfo(arg1, arg2);
            LogCall(
                callerInfo.CallerCategory,
                callerInfo.FullCallerName,
                action);
        }

        private void LogCall(string category, string logPrefix, System.Action action)
        {
            // GetState counts the call as it answers, so it is called exactly once per logged
            // call.
            RateLimitInfo rateLimitInfo = _rateLimiter.ForCategory(category);
            var state = rateLimitInfo.GetState();
            if (state == RateLimitState.Limiting)
            {
                // FilePosition is -1 when the marked line was filtered out by the log level or its
                // position was unknown, and then nothing is inserted. Each dropped call overwrites
                // the same spot with the higher count, so after three drops it reads "[Rate
                // limited; dropped next 3 log messages]".
                if (rateLimitInfo.FilePosition >= 0)
                {
                    _log.InsertText("[Rate limited; dropped next " + rateLimitInfo.NumDroppedEvents.ToString() + " log messages]", rateLimitInfo.FilePosition);
                }
            }

            try
            {
                if (state == RateLimitState.NotLimited)
                {
                    _log.Debug(logPrefix);
                }
                else if (state == RateLimitState.BeginLimiting)
                {
                    // The marker at the end makes Logger write the line without it, record the
                    // stream position, and pad with spaces that InsertText later overwrites.
                    rateLimitInfo.FilePosition = _log.Debug(logPrefix + " " + Constants.LoggerRecord_RecordPositionAfterWriting);
                }

                // Runs in every state, including Limiting; only the log lines are left out.
                action.Invoke();

                // Return value
                if (state != RateLimitState.Limiting)
                {
                    // The call that begins limiting still logs its return; only the calls dropped
                    // after it stay silent.
                    _log.Debug("  Returning from " + logPrefix);
                }
            }
            catch(Exception e)
            {
                // Errors are logged even while limiting. A bare throw rethrows with the original
                // stack trace, so callers see the driver's own exception.
                _log.Error("  " + logPrefix + " ERROR: " + e);
                throw;
            }
        }

        public T LogCall<T>(Func<T> func)
        {
            CallerInfo callerInfo = GetCallerInfo();
            return LogCall(
                callerInfo.CallerCategory,
                callerInfo.FullCallerName,
                func);
        }

        public T LogCall<T>(object arg1, Func<T> func)
        {
            CallerInfo callerInfo = GetCallerInfo(arg1);
            return LogCall(
                callerInfo.CallerCategory,
                callerInfo.FullCallerName,
                func);
        }

        public T LogCall<T>(object arg1, object arg2, Func<T> func)
        {
            CallerInfo callerInfo = GetCallerInfo(arg1, arg2);
            return LogCall(
                callerInfo.CallerCategory,
                callerInfo.FullCallerName,
                func);
        }

        /// <summary>
        /// Same flow as the void version, with the delegate's result logged and passed back.
        /// </summary>
        private T LogCall<T>(string category, string logPrefix, Func<T> func)
        {
            RateLimitInfo rateLimitInfo = _rateLimiter.ForCategory(category);
            var state = rateLimitInfo.GetState();
            if (state == RateLimitState.Limiting)
            {
                if (rateLimitInfo.FilePosition >= 0)
                {
                    _log.InsertText("[Rate limited; dropped next " + rateLimitInfo.NumDroppedEvents.ToString() + " log messages]", rateLimitInfo.FilePosition);
                }
            }

            try
            {
                if (state == RateLimitState.NotLimited)
                {
                    _log.Debug(logPrefix);
                }
                else if (state == RateLimitState.BeginLimiting)
                {
                    rateLimitInfo.FilePosition = _log.Debug(logPrefix + " " + Constants.LoggerRecord_RecordPositionAfterWriting);
                }

                T value = func.Invoke();

                // Return value
                if (state != RateLimitState.Limiting)
                {
                    // A null result logs as empty quotes, because ?. yields null and string
                    // concatenation turns that into "".
                    _log.Debug("  Returning '" + value?.ToString() + "' from " + logPrefix);
                }

                return value;
            }
            catch (Exception e)
            {
                _log.Error("  " + logPrefix + " ERROR: " + e);
                throw;
            }
        }


        /// <summary>
        /// The category is the raw member name, such as "get_Position", so a property's getter and
        /// setter are limited separately. The log prefix is friendlier: "get_Position" becomes "Get
        /// Position", and "set_Reverse" called with true becomes "Set Reverse = True". A method
        /// becomes its name with its arguments, such as "Move(5.5)", and null arguments show as
        /// empty.
        /// </summary>
        private CallerInfo GetCallerInfo(params object[] argValues)
        {
            CallerInfo result = new CallerInfo();

            // Examine the callstack to retrieve information about the calling function. 
            System.Diagnostics.StackFrame frame = new System.Diagnostics.StackFrame(2);
            System.Reflection.MethodBase callingMethod = frame.GetMethod();
            result.CallerCategory = callingMethod.Name;

            string resultStr = callingMethod.Name;
            // Special names that start with neither get_ nor set_ keep their raw name, with no
            // argument list.
            if (callingMethod.IsSpecialName)
            {
                if (resultStr.StartsWith("get_"))
                {
                    resultStr = "Get " + resultStr.Substring(4);
                }
                else if (resultStr.StartsWith("set_"))
                {
                    resultStr = "Set " + resultStr.Substring(4);
                    if (argValues.Length > 0)
                    {
                        resultStr += " = " + argValues[0]?.ToString();
                    }
                }
            }
            else
            {
                // Add whatever parameters have been passed as strings.
                string[] argValFormatted = new string[argValues.Length];
                for (int i = 0; i < argValues.Length; i++)
                {
                    // Special case: Format string arguments with quotes.
                    if (argValues[i] is string)
                    {
                        // Strings are escaped by ToPythonicEscapedString and wrapped in double
                        // quotes, so an empty string shows as "" and stays distinct from a null
                        // argument.
                        argValFormatted[i] = "\"" + argValues[i].ToString().ToPythonicEscapedString() + "\"";
                    }
                    else
                    {
                        argValFormatted[i] = argValues[i]?.ToString();
                    }
                }

                resultStr = resultStr + "(" + string.Join(", ", argValFormatted) + ")";
            }

            result.FullCallerName = resultStr;

            return result;
        }

    }

    /// <summary>
    /// Result of GetCallerInfo: the text that starts each log line, and the key used for rate
    /// limiting.
    /// </summary>
    class CallerInfo
    {
        public string FullCallerName;
        public string CallerCategory;
    }

    /// <summary>
    /// Used optionally by the CallLogger class, this implements rate limiting of log messages, which is helpful when repeated
    /// calls to the same method can flood the log.
    /// </summary>
    class RateLimiter
    {
        /// <summary>
        /// Creates a category's entry on first use, then copies the limiter's three settings into
        /// it every time, so an entry never keeps settings of its own.
        /// </summary>
        public RateLimitInfo ForCategory(string category)
        {
           if (!_rateLimiters.ContainsKey(category))
            {
                _rateLimiters[category] = new RateLimitInfo();
            }

            _rateLimiters[category].EnableLimiting = EnableLimiting;
            _rateLimiters[category].TimesliceSeconds = TimesliceSeconds;
            _rateLimiters[category].MaxEventsPerTimeslice = MaxEventsPerTimeslice;

            return _rateLimiters[category];
        }

        private Dictionary<string, RateLimitInfo> _rateLimiters
            = new Dictionary<string, RateLimitInfo>();

        /// <summary>
        /// Defaults leave limiting off; GetState returns NotLimited as soon as EnableLimiting is
        /// false, whatever the other two values are.
        /// </summary>
        public int MaxEventsPerTimeslice = -1;
        public double TimesliceSeconds = 0;
        public bool EnableLimiting = false;
    }

    /// <summary>
    /// NotLimited logs normally; BeginLimiting is the first call past the limit, whose line
    /// reserves the spot for the dropped count; Limiting calls log nothing but errors.
    /// </summary>
    enum RateLimitState
    {
        NotLimited,
        BeginLimiting,
        Limiting
    }

    /// <summary>
    /// The rate limit of one category of calls. A timeslice starts at the first call after the
    /// last one ended; within it, MaxEventsPerTimeslice calls are logged, the next begins
    /// limiting, and the rest are dropped and counted.
    /// </summary>
    class RateLimitInfo
    {
        public bool EnableLimiting = false;
        public double TimesliceSeconds = 0;
        public int MaxEventsPerTimeslice = -1;

        /// <summary>
        /// Where the count of dropped messages goes in the log file, or -1 where there is none.
        /// </summary>
        public long FilePosition = -1;

        public int NumDroppedEvents = 0;

        private int _numEvents = 0;
        private System.Diagnostics.Stopwatch _timeslice = null;

        /// <summary>
        /// With MaxEventsPerTimeslice 2 and TimesliceSeconds 10: calls 1 and 2 are NotLimited, call
        /// 3 is BeginLimiting, and calls 4 and 5 are Limiting with NumDroppedEvents at 1 and then
        /// 2. The first call after 10 s starts a new slice and the counts start over.
        /// </summary>
        public RateLimitState GetState()
        {
            if (!EnableLimiting)
            {
                return RateLimitState.NotLimited;
            }

            // With TimesliceSeconds at 0, every call starts a new slice, so each call counts as
            // the first.
            if (_timeslice == null || _timeslice.Elapsed.TotalSeconds >= TimesliceSeconds)
            {
                _timeslice = System.Diagnostics.Stopwatch.StartNew();
                _numEvents = 0;
                NumDroppedEvents = 0;
            }

            _numEvents++;
            if (_numEvents <= MaxEventsPerTimeslice)
            {
                return RateLimitState.NotLimited;
            }
            if (_numEvents == MaxEventsPerTimeslice + 1)
            {
                return RateLimitState.BeginLimiting;
            }
            NumDroppedEvents++;
            return RateLimitState.Limiting;
        }
    }
}
