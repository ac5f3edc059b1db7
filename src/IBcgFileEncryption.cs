using System.Runtime.InteropServices;

namespace torneTec.RealTimeTesting.RealTimeTestManagerServer.BelsaVel
{
    /// <summary>
    /// the interface
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IBcgFileEncryption
    {
        /// <summary>
        /// Checks a BCG file.
        /// </summary>
        /// <param name="bcgFileName">the BCG file name</param>
        /// <param name="fullKey">the private key</param>
        /// <param name="errorMessage">an error message</param>
        /// <returns>a value indicating whether the function succeeded</returns>
        [DispId(1)]
        bool Check([MarshalAs(UnmanagedType.BStr)] string bcgFileName, 
            [MarshalAs(UnmanagedType.BStr)] string fullKey, 
            [MarshalAs(UnmanagedType.BStr)] out string errorMessage);
        
        /// <summary>
        /// Signs a BCG file.
        /// </summary>
        /// <param name="bcgFileName">the BCG file name</param>
        /// <param name="publicKey">the public key</param>
        /// <param name="errorMessage">an error message</param>
        /// <returns>a value indicating whether the function succeeded</returns>
        [DispId(2)]
        bool SignFile([MarshalAs(UnmanagedType.BStr)] string bcgFileName, 
            [MarshalAs(UnmanagedType.BStr)] string publicKey, 
            [MarshalAs(UnmanagedType.BStr)] out string errorMessage);

        /// <summary>
        /// Gets the version of Python.
        /// </summary>
        /// <param name="bcgFileName">the BCG file name</param>
        /// <param name="pythonVersion">the version number of Python</param>
        /// <param name="errorMessage">an error message</param>
        /// <returns>a value indicating whether the function succeeded</returns>
        [DispId(3)]
        bool GetPythonVersion([MarshalAs(UnmanagedType.BStr)] string bcgFileName, 
            [MarshalAs(UnmanagedType.BStr)] out string pythonVersion, 
            [MarshalAs(UnmanagedType.BStr)] out string errorMessage);
    }
}
