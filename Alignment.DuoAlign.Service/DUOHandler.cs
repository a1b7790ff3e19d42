using System;
using LorbeLio;
using EvroVik;
using EvroVik.Handlers;

namespace Alignment.DuoAlign.Service
{
    /// <summary>
    /// The code constant is both the handler code and the first subcode, as GetSubCodeName returns
    /// it for every message.
    /// </summary>
    [SerialHandler(new string[] { code, "DuoAlign", "DUO+AUTO", "Start or stop DuoAlign" })]
    class DUOHandler: ISerialHandler
    {
        #region Public Interface Method(s) ---------------------------------------------------------

        /// <summary>
        ///   <para>Called by functional shutdown to safely end any asynchronous thread.</para>
        /// </summary>
        public static void Close()
        {
            // Finish within the critical section.
            CancelIfNeeded();
        }

        #endregion

        #region Constant(s) ------------------------------------------------------------------------

        // The handler code (and first subcode).
        const string code = "DUO";

        // The valid subcodes.
        internal static readonly KCode autoSubCode = new KCode("AUTO");
        internal static readonly KCode statSubCode = new KCode("STAT");
        internal static readonly KCode vestSubCode = new KCode("VEST");

        // Maximum percent allowed for progress reports.
        const int percentMax = 100;

        #endregion

        #region State(s) ---------------------------------------------------------------------------

        // Access to all attributes is within this mutex.
        static object mutex = new object();

        // Alignment is currently stopped or running.
        enum State { Idle, Running, Canceling };
        static State state = State.Idle;

        // Non-null only from StartAlignment until the formation is disposed; read and written
        // under mutex except inside StartAlignment and the event handlers.
        static Formation formation = null;

        // Some progress percents are only possible after all projectors aligned.
        static Boolean allowFullProgress = false;

        // Range from zero to 100 percent.
        static int progressPercent = 0;

        // From one of several events.
        static string status = "Idle";

        #endregion

        #region Helper Method(s) -------------------------------------------------------------------

        /// <summary>
        ///   <para>A helper meant to importune the running alignment thread to stop.</para>
        /// </summary>
        static void CancelIfNeeded()
        {
            lock (mutex)
            {
                if (State.Running == state)
                {
                    // Canceling, not Idle, keeps a new START from creating another formation while
                    // the old one is still shutting down; only OnFormationClosedCallback returns
                    // the state to Idle.
                    state = State.Canceling;
                    // Running implies a formation exists, so formation is not null here.
                    formation.AlignmentThread.Cancel();
                }
            }
        }

        /// <summary>
        ///   <para>Called from a background thread when formation completes its
        ///   shutdown.</para>
        /// </summary>
        static void OnFormationClosedCallback()
        {
            lock (mutex)
            {
                // This runs on the background thread once CloseAsync finishes, and the lock keeps
                // a concurrent START from seeing the formation while it is being released.
                DisposeFormation();
                state = State.Idle;
            }
        }

        /// <summary>
        ///   <para>Releases the held instance of formation.</para>
        /// </summary>
        static void DisposeFormation()
        {
            // Callers must ensure formation is not null; this throws if it is already released.
            formation.Dispose();
            formation = null;
        }

        #endregion

        #region Public Method(s) -------------------------------------------------------------------

        /// <summary>
        ///   Answers DUO requests and starts or stops the alignment on a set command.
        /// </summary>
        /// <param name="message">The serial message to process.</param>
        public void Process(SerialMsg message, ISendZenrolioSerial serialPort,
            ISendReceiveKlv klvPort)
        {
            if (null == message)
                throw new ArgumentNullException("message");
            if (null == serialPort)
                throw new ArgumentNullException("serialPort");

            if (message.IsRequest)
            {
                // Prepare and set response.
                var reply = message.NewReply();
                if (vestSubCode == message.SubCode)
                    // Vestigial subcode always returns the status.
                    reply.SetParm(0, status);
                else
                {
                    int replyValue = 0;
                    if (autoSubCode == message.SubCode)
                        // Synthesize a bool even for a NULL reply.
                        lock (mutex)
                            replyValue = State.Idle != state ? 1 : 0;
                    else
                        // We've received STAT.
                        replyValue = ProgressPercent;
                    reply.SetParm(0, replyValue);
                }
                serialPort.Send(reply);
            }
            else
            {
                // Handle possible message errors.
                if (message.NumberParms < 1)
                    // Missing parameter for START/STOP.
                    using (var error = new SerialErrorMsg(message, EErrors.kErrTooFewParameters))
                        serialPort.Send(error);
                else if (message.NumberParms > 1)
                    // Extraneous parameter for START/STOP.
                    using (var error = new SerialErrorMsg(message, EErrors.kErrTooManyParameters))
                        serialPort.Send(error);
                else if (!message.IsNumberParm(0) || message.GetValue(0) != 0
                    && message.GetValue(0) != 1)
                    // Bad START/STOP value.
                    using (var error = new SerialErrorMsg(message, EErrors.kErrInvalidParameter))
                        serialPort.Send(error);
                else
                {
                    // The message is good: respond via either a negative or positive acknowledge.
                    lock (mutex)
                        if (0 == message.GetValue(0))
                            // Cancel any running alignment.
                            CancelIfNeeded();
                        else if (State.Idle == state)
                        {
                            state = State.Running;
                            // The state is set to Running under the lock before the start call, so
                            // a second START arriving meanwhile sees a non-Idle state and does
                            // nothing; HandleException returns it to Idle if the start throws.
                            Formation.HandleExceptions(HandleException, StartAlignment);
                        }
                    // Maybe respond to a SET.
                    if (message.FullAcknowledge)
                    {
                        var reply = message.NewReply();
                        if (message.IsNumberParm(0))
                        {
                            var replyValue = message.GetValue(0);
                            // Only 0 or 1 reach this point, so the cast to byte loses nothing.
                            reply.SetParm(0, (byte)replyValue);
                        }
                        else
                        {
                            // A non-number parameter was rejected above, so this branch is not
                            // reached with the current checks.
                            var replyValue = message.GetString(0);
                            reply.SetParm(0, replyValue);
                        }
                        serialPort.Send(reply);
                    }
                }
            }
        }

        #region ISerialHandler Implementation

        public bool IsValidSubCode(SerialMsg message)
        {
            if (null == message)
                throw new ArgumentNullException("message");
            // AUTO accepts both requests and sets, while STAT and VEST are request only.
            return autoSubCode == message.SubCode || message.IsRequest
                && (statSubCode == message.SubCode || vestSubCode == message.SubCode);
        }

        public string GetSubCodeName(SerialMsg message)
        {
            return code;
        }

        /// <summary>
        /// the control type which is used for serial inter-lock
        /// </summary>
        public ControlType GetControlType(SerialMsg message)
        {
            return ControlType.INTERFACE_BOX;
        }

        /// <summary>
        /// the control class which is used for serial inter-lock
        /// </summary>
        public ControlClass GetControlClass(SerialMsg message)
        {
            return ControlClass.ALIGN;
        }

        public object GetDefaultValue(SerialMsg message)
        {
            if (null == message)
                throw new ArgumentNullException("message");
            return 0;
        }

        #endregion

        #endregion

        #region Alignment Method(s) ----------------------------------------------------------------

        /// <summary>
        /// Method to handle exceptions during alignment.
        /// </summary>
        static void HandleException(string message)
        {
            // Make the final status available via STAT.
            lock (mutex)
            {
                // The exception text replaces the status so a later VEST request reports why the
                // alignment stopped.
                status = message;
                state = State.Idle;
            }
        }

        // Lack of synchronization during alignment means any other descriptive status from the
        // methods below could be lost.
        static void StartAlignment()
        {
            // A new run reports its own progress, not the last run's.
            progressPercent = 0;
            formation = new Formation();

            try
            {
                // These handlers write status outside the mutex, so a STAT or VEST read can see a
                // value from any of them in any order.
                formation.LogProvider.ErrorEvent += (s, e) => status = e.Arg;
                formation.LogProvider.AlignmentEvent += (s, e) => status = e.Arg;

                // This event occurs in the background thread.
                formation.AlignmentThread.StartingEvent += (s, e) =>
                    {
                        // Guarantee progress updates won't reach 100%.
                        allowFullProgress = false;
                    };

                // This event occurs in the background thread.
                formation.AlignmentThread.DoneEvent += (s, e) =>
                    {
                        // Disconnect and then dispose formation.
                        formation.CloseAsync(OnFormationClosedCallback);
                    };

                formation.Initialize();
            }
            catch
            {
                // Leak the incompletely-initialized resources otherwise.
                DisposeFormation();
                // Rethrowing lets HandleExceptions record the failure and return the state to
                // Idle.
                throw;
            }

            try
            {
                formation.ConnectWithPreconfiguredIPAddresses();

                try
                {
                    // Create the background thread to do the alignment.
                    var projectorAligner = formation.CreateCenterManyProjectorAligner();
                    projectorAligner.AllProjectorsAlignedSuccessfullyEvent += (s, e) =>
                        allowFullProgress = true;
                    projectorAligner.ProgressChangedEvent += (s, e) =>
                        progressPercent = projectorAligner.ProgressNumerator * percentMax
                            / projectorAligner.ProgressDenominator;

                    formation.StartAlignmentThread(projectorAligner);
                }
                catch
                {
                    // Disconnect or close/dispose connection.
                    formation.ProjectorsConnector.Disconnect();
                    throw;
                }
            }
            catch
            {
                // The disconnect above has already run if thread creation failed, so closing here
                // releases the formation; the state is reset by HandleException, not here. The
                // field is cleared now, under the caller's lock, so the close releases only this
                // formation and never one that a later START has made.
                var closingFormation = formation;
                formation = null;
                closingFormation.CloseAsync(closingFormation.Dispose);
                throw;
            }
        }

        // Progress is a state that might change during each request.
        static int ProgressPercent
        {
            get
            {
                int value;
                lock (mutex)
                {
                    // A STAT reply never reports 100 until AllProjectorsAlignedSuccessfullyEvent
                    // has fired, so a run that ends without aligning every projector tops out at
                    // 99.
                    value = progressPercent;
                    // Conditional subtraction.
                    if (!allowFullProgress && percentMax == value)
                        value--;
                }
                return value;
            }
        }

        #endregion
    }
}
