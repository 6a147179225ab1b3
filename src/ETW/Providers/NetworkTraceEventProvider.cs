/*
 * Reports per-process network traffic by running a real-time kernel ETW session with the TCP/IP
 * keyword. It turns each TCP and UDP send or receive, over IPv4 or IPv6, into a NetworkTraceEvent.
 * Activate builds the session, attaches eight handlers and starts a background thread that pumps
 * events. Deactivate and OnStop share StopSession, which stops the session, waits briefly for that
 * thread and disposes everything. A one-slot semaphore makes Activate and StopSession run one at a
 * time.
 */
using System;
using System.Threading;

using Torritix.TechHub.Plugins.SystemNotification.ETW.Events;
using Torritix.TechHub.Plugins.SystemNotification.Providers;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Utilities;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;

using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;
using Microsoft.Diagnostics.Tracing.Session;

namespace Torritix.TechHub.Plugins.SystemNotification.ETW.Providers
{
    /// <summary>
    /// <para>
    /// Provider to enable ETW session to receive events from Microsoft-Windows-Kernel-Network
    /// network event, used by SystemNotificationSupport plugin.
    /// </para>
    /// </summary>
    [DefaultProvider]
    internal class NetworkTraceEventProvider : BaseEventNotificationProvider<NetworkTraceEvent>
    {
        private readonly IDtpLog _log = Shared.Log;

        private TraceEventSession _session = null;

        private Thread _processThread = null;
        private readonly SemaphoreSlim _sem = new(1);
        /// <summary>
        /// Waits on the single-slot semaphore and releases it when the returned object is disposed
        /// at the end of the using scope.
        /// </summary>
        private Disposable GetScopeLock() => _sem.DisposableWait();

        public override uint DefaultMaximumCachedEventNumber => 100;

        public override void Activate()
        {
            using var _ = GetScopeLock();

            TraceEventSession session = null;

            try
            {
                session = new TraceEventSession("DtpKernalSession", TraceEventSessionOptions.Create);
                session.EnableKernelProvider(KernelTraceEventParser.Keywords.NetworkTCPIP);

                TraceEventSource source = session.Source;

                // Receive events put the byte count in the second argument and 0 in the third, and
                // send events do the reverse, so each delivered event counts one direction only.
                source.Kernel.TcpIpRecv += (TcpIpTraceData data) =>
                    DeliverEvent(new NetworkTraceEvent(data.ProcessID, data.size, 0, data.TimeStamp));

                source.Kernel.TcpIpRecvIPV6 += (TcpIpV6TraceData data) =>
                    DeliverEvent(new NetworkTraceEvent(data.ProcessID, data.size, 0, data.TimeStamp));

                source.Kernel.UdpIpRecv += (UdpIpTraceData data) =>
                    DeliverEvent(new NetworkTraceEvent(data.ProcessID, data.size, 0, data.TimeStamp));

                source.Kernel.UdpIpRecvIPV6 += (UpdIpV6TraceData data) =>
                    DeliverEvent(new NetworkTraceEvent(data.ProcessID, data.size, 0, data.TimeStamp));

                source.Kernel.TcpIpSend += (TcpIpSendTraceData data) =>
                    DeliverEvent(new NetworkTraceEvent(data.ProcessID, 0, data.size, data.TimeStamp));

                source.Kernel.TcpIpSendIPV6 += (TcpIpV6SendTraceData data) =>
                    DeliverEvent(new NetworkTraceEvent(data.ProcessID, 0, data.size, data.TimeStamp));

                source.Kernel.UdpIpSend += (UdpIpTraceData data) =>
                    DeliverEvent(new NetworkTraceEvent(data.ProcessID, 0, data.size, data.TimeStamp));

                source.Kernel.UdpIpSendIPV6 += (UpdIpV6TraceData data) =>
                    DeliverEvent(new NetworkTraceEvent(data.ProcessID, 0, data.size, data.TimeStamp));
            }
            catch
            {
                // On any setup failure, the half-built session is disposed and the exception
                // rethrown. _session stays unassigned, so StopSession will not touch it.
                session?.Source?.Dispose();
                session?.Dispose();
                throw;
            }

            // Published only after every handler is attached.
            _session = session;

            // Lets Activate confirm that the thread actually began; it is disposed when Activate
            // returns.
            using var threadStarted = new AutoResetEvent(false);

            _processThread = new Thread(() =>
            {
                // Signals before the blocking Process call, which returns only when the session
                // stops.
                threadStarted.Set();

                try
                {
                    session.Source.Process();
                }
                catch (Exception e)
                {
                    _log.Error("error process of ETW TraceEventSession").Debug(e);
                }
            })
            { IsBackground = true, Name = "EtwSession_NetworkEvent" };

            _processThread.Start();
            // If the thread does not start within 3 seconds, Activate throws. _session is already
            // assigned by then, so a later StopSession still cleans it up.
            if (!threadStarted.WaitOne(TimeSpan.FromSeconds(3)))
            {
                throw new InvalidOperationException("failed to start thread for ETW session process");
            }
        }

        public override void Deactivate()
        {
            StopSession();
        }

        private void StopSession()
        {
            using var _ = GetScopeLock();

            if (_session is null)
            {
                return;
            }

            try
            {
                // With noThrow false, a stop failure propagates after the finally block has
                // disposed the session.
                _session.Stop(noThrow: false);

                // A thread still running after 1 second is only logged; cleanup goes ahead anyway.
                if (_processThread?.Join(TimeSpan.FromSeconds(1)) == false)
                {
                    _log.Error("cannot stop process in ETW TraceEventSession. It took too long");
                }
            }
            finally
            {
                // The session is disposed and the field cleared even if stopping throws, so a
                // later Activate can start over.
                _session.Source?.Dispose();
                _session.Dispose();
                _session = null;
            }
        }

        public override void OnStop()
        {
            StopSession();
        }
    }
}
