/*
 * A binding element that puts a sorting layer on top of an inner duplex session listener. Each
 * accepted channel is wrapped in Channel. Its synchronous Send records the outgoing MessageId for
 * the sending thread. Receive waits for the message whose RelatesTo matches that id, and
 * TryReceive and its Begin/End pair wait for messages with no RelatesTo. Both go through Take,
 * which lets one thread at a time read the inner channel and parks every message in a shared list
 * until its taker arrives. Opening, closing and aborting pass straight to the inner objects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace Communication.WCF
{
    /// <summary>
    /// Used under Mono only. There a callback that expects a reply (ClientIsReady) sends its
    /// request and then reads the next message of the session channel, while the service's
    /// dispatcher reads the same channel; a call made outside an operation (SystemUpdater) loses
    /// the reply to the dispatcher. This layer gives each reply (a message with RelatesTo) to the
    /// thread that sent the request, and every other message to the dispatcher.
    /// </summary>
    public class ReplyCorrelation : BindingElement
    {
        /// <summary>
        /// The element carries no state, so a new instance is a full copy.
        /// </summary>
        public override BindingElement Clone()
        {
            return new ReplyCorrelation();
        }

        /// <summary>
        /// This layer adds no properties of its own, so every query goes to the layers below.
        /// </summary>
        public override T GetProperty<T>(BindingContext context)
        {
            return context.GetInnerProperty<T>();
        }

        /// <summary>
        /// Only the duplex session shape is offered, and only when the layers below can build it;
        /// for any other shape the element refuses.
        /// </summary>
        public override bool CanBuildChannelListener<TChannel>(BindingContext context)
        {
            return typeof(TChannel) == typeof(IDuplexSessionChannel) && context.CanBuildInnerChannelListener<TChannel>();
        }

        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
        {
            // The cast holds because CanBuildChannelListener admits only IDuplexSessionChannel.
            return (IChannelListener<TChannel>)new Listener(context.BuildInnerChannelListener<IDuplexSessionChannel>());
        }

        private class Listener : ChannelListenerBase<IDuplexSessionChannel>
        {
            private readonly IChannelListener<IDuplexSessionChannel> _inner;

            public Listener(IChannelListener<IDuplexSessionChannel> inner)
            {
                _inner = inner;
            }

            public override Uri Uri { get { return _inner.Uri; } }
            public override T GetProperty<T>() { return _inner.GetProperty<T>(); }

            /// <summary>
            /// The listener itself is the channel manager, so wrapped channels take their default
            /// send and receive timeouts from it. A null from the inner listener stays null instead
            /// of becoming a wrapper around nothing.
            /// </summary>
            private IDuplexSessionChannel Wrap(IDuplexSessionChannel channel)
            {
                return channel == null ? null : new Channel(this, channel);
            }

            protected override IDuplexSessionChannel OnAcceptChannel(TimeSpan timeout) { return Wrap(_inner.AcceptChannel(timeout)); }
            /// <summary>
            /// The asynchronous accept is wrapped in OnEndAcceptChannel, so the synchronous and
            /// asynchronous paths both hand out wrapped channels.
            /// </summary>
            protected override IAsyncResult OnBeginAcceptChannel(TimeSpan timeout, AsyncCallback callback, object state) { return _inner.BeginAcceptChannel(timeout, callback, state); }
            protected override IDuplexSessionChannel OnEndAcceptChannel(IAsyncResult result) { return Wrap(_inner.EndAcceptChannel(result)); }
            protected override bool OnWaitForChannel(TimeSpan timeout) { return _inner.WaitForChannel(timeout); }
            protected override IAsyncResult OnBeginWaitForChannel(TimeSpan timeout, AsyncCallback callback, object state) { return _inner.BeginWaitForChannel(timeout, callback, state); }
            protected override bool OnEndWaitForChannel(IAsyncResult result) { return _inner.EndWaitForChannel(result); }
            protected override void OnOpen(TimeSpan timeout) { _inner.Open(timeout); }
            protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) { return _inner.BeginOpen(timeout, callback, state); }
            protected override void OnEndOpen(IAsyncResult result) { _inner.EndOpen(result); }
            protected override void OnClose(TimeSpan timeout) { _inner.Close(timeout); }
            protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state) { return _inner.BeginClose(timeout, callback, state); }
            protected override void OnEndClose(IAsyncResult result) { _inner.EndClose(result); }
            protected override void OnAbort() { _inner.Abort(); }
        }

        private class Channel : ChannelBase, IDuplexSessionChannel
        {
            /// <summary>
            /// The MessageId of the last message this thread sent: a Receive that follows waits
            /// for the reply to it.
            /// </summary>
            [ThreadStatic]
            private static UniqueId _lastSent;

            private readonly IDuplexSessionChannel _inner;
            private readonly object _gate = new object();
            /// <summary>
            /// Messages already read from the inner channel but not yet claimed, shared by all
            /// threads and touched only under _gate.
            /// </summary>
            private readonly List<Message> _arrived = new List<Message>();
            /// <summary>
            /// True while one thread is inside the inner TryReceive with the lock released; other
            /// takers then wait instead of reading too.
            /// </summary>
            private bool _reading;
            /// <summary>
            /// Set once the inner channel yields a null message; from then on every Take returns
            /// true with a null message.
            /// </summary>
            private bool _ended;

            public Channel(ChannelManagerBase manager, IDuplexSessionChannel inner) : base(manager)
            {
                _inner = inner;
            }

            public IDuplexSession Session { get { return _inner.Session; } }
            public EndpointAddress LocalAddress { get { return _inner.LocalAddress; } }
            public EndpointAddress RemoteAddress { get { return _inner.RemoteAddress; } }
            public Uri Via { get { return _inner.Via; } }
            public override T GetProperty<T>() { return _inner.GetProperty<T>(); }

            public void Send(Message message) { Send(message, DefaultSendTimeout); }

            public void Send(Message message, TimeSpan timeout)
            {
                // The id is stored before sending, so a Receive that follows on this thread looks
                // for the reply to this message.
                _lastSent = message.Headers.MessageId;
                _inner.Send(message, timeout);
            }

            public IAsyncResult BeginSend(Message message, AsyncCallback callback, object state) { return _inner.BeginSend(message, callback, state); }
            public IAsyncResult BeginSend(Message message, TimeSpan timeout, AsyncCallback callback, object state) { return _inner.BeginSend(message, timeout, callback, state); }
            public void EndSend(IAsyncResult result) { _inner.EndSend(result); }

            public Message Receive() { return Receive(DefaultReceiveTimeout); }

            /// <summary>
            /// The callback's wait for its reply.
            /// </summary>
            public Message Receive(TimeSpan timeout)
            {
                // The id is copied into a local here, so the predicate compares against what this
                // thread sent. A timeout throws, as Receive is expected to; after the session has
                // ended the method returns null.
                var sent = _lastSent;
                Message reply;
                if (!Take(m => m.Headers.RelatesTo == sent, timeout, out reply)) throw new TimeoutException();
                return reply;
            }

            /// <summary>
            /// The dispatcher's wait for the next request.
            /// </summary>
            public bool TryReceive(TimeSpan timeout, out Message message)
            {
                // Requests carry no RelatesTo, so replies meant for waiting callbacks are never
                // handed to the dispatcher.
                return Take(m => m.Headers.RelatesTo == null, timeout, out message);
            }

            public IAsyncResult BeginTryReceive(TimeSpan timeout, AsyncCallback callback, object state)
            {
                // The blocking TryReceive runs on a pool task. The task serves as the
                // IAsyncResult, and its AsyncState is the caller's state.
                var task = Task.Factory.StartNew(s =>
                {
                    Message message;
                    var received = TryReceive(timeout, out message);
                    return Tuple.Create(received, message);
                }, state);
                if (callback != null) task.ContinueWith(t => callback(t));
                return task;
            }

            public bool EndTryReceive(IAsyncResult result, out Message message)
            {
                // Result blocks until the task ends. An exception from TryReceive surfaces here
                // wrapped in an AggregateException.
                var received = ((Task<Tuple<bool, Message>>)result).Result;
                message = received.Item2;
                return received.Item1;
            }

            /// <summary>
            /// One thread at a time reads the inner channel; each message read is kept until the
            /// thread it belongs to takes it. A null message ends the session for every taker.
            /// </summary>
            private bool Take(Predicate<Message> wanted, TimeSpan timeout, out Message message)
            {
                // One stopwatch spans every wait and read in the loop, so the whole call keeps to
                // the timeout. For example, with 10 s given and 4 s spent waiting on another
                // reader, the next inner read gets 6 s.
                var watch = Stopwatch.StartNew();
                lock (_gate)
                {
                    while (true)
                    {
                        message = _arrived.Find(wanted);
                        if (message != null)
                        {
                            _arrived.Remove(message);
                            return true;
                        }
                        if (_ended) return true;
                        // An infinite timeout stays infinite instead of being shortened by the
                        // elapsed time.
                        var left = timeout == TimeSpan.MaxValue ? timeout : timeout - watch.Elapsed;
                        if (left <= TimeSpan.Zero) return false;
                        if (_reading)
                        {
                            // Wait gives up the lock while another thread reads and wakes on the
                            // PulseAll below. The cap is needed because Wait takes int
                            // milliseconds; 5 minutes left becomes 300000.
                            Monitor.Wait(_gate, (int)Math.Min(left.TotalMilliseconds, int.MaxValue));
                            continue;
                        }
                        _reading = true;
                        // The lock is released for the blocking read, so other threads can still
                        // claim messages already parked in _arrived.
                        Monitor.Exit(_gate);
                        Message next = null;
                        var received = false;
                        try
                        {
                            received = _inner.TryReceive(left, out next);
                        }
                        finally
                        {
                            // The lock is taken back even if the inner read throws, which keeps
                            // the lock statement's release balanced. PulseAll lets a waiter become
                            // the next reader.
                            Monitor.Enter(_gate);
                            _reading = false;
                            Monitor.PulseAll(_gate);
                        }
                        // The inner read timed out, so no message arrived for anyone.
                        if (!received) return false;
                        // The message is parked whether or not this thread wants it. Waiters woken
                        // above need the lock this thread still holds, so they see the new entry
                        // when the loop searches again.
                        if (next == null) _ended = true; else _arrived.Add(next);
                    }
                }
            }

            /// <summary>
            /// Only the synchronous Receive and the TryReceive family are provided; the other
            /// receive and wait forms throw.
            /// </summary>
            public IAsyncResult BeginReceive(AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public IAsyncResult BeginReceive(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public Message EndReceive(IAsyncResult result) { throw new NotSupportedException(); }
            public bool WaitForMessage(TimeSpan timeout) { throw new NotSupportedException(); }
            public IAsyncResult BeginWaitForMessage(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public bool EndWaitForMessage(IAsyncResult result) { throw new NotSupportedException(); }

            protected override void OnOpen(TimeSpan timeout) { _inner.Open(timeout); }
            protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) { return _inner.BeginOpen(timeout, callback, state); }
            protected override void OnEndOpen(IAsyncResult result) { _inner.EndOpen(result); }
            protected override void OnClose(TimeSpan timeout) { _inner.Close(timeout); }
            protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state) { return _inner.BeginClose(timeout, callback, state); }
            protected override void OnEndClose(IAsyncResult result) { _inner.EndClose(result); }
            protected override void OnAbort() { _inner.Abort(); }
        }
    }
}
