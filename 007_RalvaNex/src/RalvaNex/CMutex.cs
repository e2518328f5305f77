/*
 * Opens a named system mutex, or creates one that any account may fully control if none exists,
 * and returns it, or null on failure. It then reads the current stack trace and logs, at debug
 * level, which method and its caller asked for the mutex.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using TWS_Logger;


namespace RalvaNex
{
    public class CMutex
    {
        public static Mutex CreateOpenMutex(string name)
        {
            Mutex mtx = null;
            try
            {
                try
                {
                    // Only the rights to wait on the mutex and to read or change its permissions
                    // are requested. A missing mutex throws WaitHandleCannotBeOpenedException,
                    // which becomes null so that the create branch runs.
                    mtx = Mutex.OpenExisting(name, MutexRights.ReadPermissions | MutexRights.ChangePermissions | MutexRights.Synchronize);
                }
                catch (WaitHandleCannotBeOpenedException)
                {
                    mtx = null;
                }
                if (mtx == null)
                {
                    // The world SID with FullControl lets processes under any account open this
                    // mutex later.
                    var sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                    var allowEveryoneRule =
                      new MutexAccessRule(sid, MutexRights.FullControl, AccessControlType.Allow);
                    var securitySettings = new MutexSecurity();
                    securitySettings.AddAccessRule(allowEveryoneRule);

                    Boolean createdNew;
                    try
                    {
                        // initiallyOwned is false, so callers must wait on the returned mutex
                        // themselves. If another process created it just after the open attempt,
                        // the existing mutex is returned.
                        mtx = new Mutex(false, name, out createdNew, securitySettings);
                    }
                    catch (Exception ex)
                    {
                        mtx = null;
                        CLogger.Error("Error in creating mutex, try connecting existing {0}, ThreadID: {1}, {2}", name, Thread.CurrentThread.ManagedThreadId, ex.Message);
                    }
                }
            }
            catch(Exception ex)
            {
                // Other open failures, such as access being denied, end here with null and no
                // create attempt.
                CLogger.Error("Exception in open mutex, {0}, ThreadID: {1}, {2}", name, Thread.CurrentThread.ManagedThreadId, ex.Message);
                mtx = null;
            }

            string parentMethodName = "";
            string grandParentMethodName = "";

            StackTrace stackTrace = new StackTrace();
            StackFrame[] stackFrames = null;
            StackFrame stackFrame = null;
            MethodBase methodBase = null;

            if (stackTrace != null)
            {
                stackFrames = stackTrace.GetFrames();
            }
            // Frame 0 is this method, frame 1 its direct caller and frame 2 that caller's caller.
            if (stackFrames != null && stackFrames.Length > 1)
            {
                stackFrame = (StackFrame)stackTrace.GetFrames()[1];
            }
            if (stackFrame != null)
            {
                methodBase = stackFrame.GetMethod();
            }
            if (methodBase != null)
            {
                parentMethodName = methodBase.Name;
            }

            if (stackFrames != null && stackFrames.Length > 2)
            {
                stackFrame = (StackFrame)stackTrace.GetFrames()[2];
            }
            if (stackFrame != null)
            {
                methodBase = stackFrame.GetMethod();
            }
            if (methodBase != null)
            {
                grandParentMethodName = methodBase.Name;
            }
            CLogger.Debug("CreateOpenMutex: Name: " + name + " By " + (String.IsNullOrEmpty(grandParentMethodName) ? "" : grandParentMethodName + " <- ") + parentMethodName);
            return mtx;
        }
    }
}
