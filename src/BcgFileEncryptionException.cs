using System;

namespace torneTec.RealTimeTesting.RealTimeTestManagerServer.BelsaVel
{
    /// <summary>
    /// A BCG file encryption exception.
    /// </summary>
    [Serializable]
    public class BCGFileEncryptionException : Exception
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="BCGFileEncryptionException"/> class.
        /// </summary>
        public BCGFileEncryptionException() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="BCGFileEncryptionException"/> class.
        /// </summary>
        /// <param name="message">the error message</param>
        public BCGFileEncryptionException(string message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="BCGFileEncryptionException"/> class.
        /// </summary>
        /// <param name="message">the error message</param>
        /// <param name="inner">inner exception</param>
        public BCGFileEncryptionException(string message, Exception inner) : base(message, inner) { }

        #endregion Constructor
    }
}
