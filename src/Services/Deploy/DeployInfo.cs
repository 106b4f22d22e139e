using System;
using System.Threading;

namespace Code.Services.Deploy
{
    /// <summary>
    /// Represents the state of an SSH deployment session.
    /// </summary>
    public class DeployInfo
    {
        /// <summary>
        /// Starts idle: IsRunning false, LastTrigger DateTime.MinValue, no cancellation source and
        /// an empty Name until a caller sets them.
        /// </summary>
        public DeployInfo()
        {
           
        }

        /// <summary>
        /// Gets or sets whether an SSH session is currently active for this deployment.
        /// </summary>
        public bool IsRunning { get; set; }

        /// <summary>
        /// Gets or sets the timestamp of the last deployment trigger event.
        /// </summary>
        public DateTime LastTrigger { get; set; }

        /// <summary>
        /// Gets or sets the cancellation token source used to cancel an active SSH deployment session.
        /// </summary>
        public CancellationTokenSource? CancellationTokenSource { get; set; }

        /// <summary>
        /// Gets or sets the server name to deploy to.
        /// </summary>
        public string Name { get; set; } = string.Empty;
    }
}
