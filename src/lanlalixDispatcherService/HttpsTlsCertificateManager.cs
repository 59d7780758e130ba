/*
 * Keeps an HTTPS certificate loaded from a zipped local file and refreshes it from a server copy
 * on a background thread. Constructing the manager, through Instance or SetupInstance, starts the
 * thread at once. The thread waits ten seconds, then loops until Stop sets the exit flag. Each
 * pass downloads the server copy, compares its SHA-256 hash with the in-memory local bytes, and
 * rewrites and reloads the file when they differ or the file is missing. It then notifies
 * HttpsSslCertificateChanged subscribers and records the check's time, status code and text in
 * ParameterManager. GetTlsCert loads lazily through SetupTlsCert, which fills the
 * _localCertFileDataRaw buffer that the thread later hashes and uses for rollback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;

namespace lanlalixDispatcherService
{
    /// <summary>
    /// One object owns both the cached certificate and the update thread, so creating several
    /// instances starts several independent update loops.
    /// </summary>
    public class HttpsTlsCertificateManager
    {
        /// <summary>
        /// This file holds the zip container exactly as downloaded; the certificate inside is
        /// extracted on every load.
        /// </summary>
        public const string  HTTPS_CERT_FILE = "c.dat";

        /// <summary>
        /// Handlers are invoked from the update thread, so they run on that background thread and
        /// not on the caller of GetTlsCert.
        /// </summary>
        public delegate void HttpsSslCertificateChangedDelegate(X509Certificate2 x509Certificate);

        /// <summary>
        /// Instance creates the object on first access only. SetupInstance replaces it
        /// unconditionally, and each construction starts another thread.
        /// </summary>
        static public HttpsTlsCertificateManager    __instance;

        /// <summary>
        /// Stays null until SetupTlsCert succeeds, and is set back to null whenever a load fails.
        /// </summary>
        public X509Certificate2     _x509Certificate;
        Thread                      _updateSslCertThread;
        /// <summary>
        /// The update thread reads this flag once per second while it waits between checks.
        /// </summary>
        public bool                 _exitThread;
        /// <summary>
        /// Invoked only after a downloaded file has been written and loaded successfully, with the
        /// newly loaded certificate as argument.
        /// </summary>
        public HttpsSslCertificateChangedDelegate   HttpsSslCertificateChanged;

        static public HttpsTlsCertificateManager Instance { 
            get 
            {
                if (__instance == null)
                    SetupInstance();
                return __instance;
            }
        }

        /// <summary>
        /// Each call creates a new manager and therefore a new update thread.
        /// </summary>
        static public void SetupInstance()
        {
            BRABENIA.App.Log.Debug("HttpsTlsCertificateManager.SetupInstance()");
            __instance  = new HttpsTlsCertificateManager();
        }

        /// <summary>
        /// The thread starts before the constructor returns, so the first check can run before any
        /// caller has subscribed to HttpsSslCertificateChanged.
        /// </summary>
        public HttpsTlsCertificateManager()
        {
            BRABENIA.App.Log.Debug("HttpsTlsCertificateManager.HttpsTlsCertificateManager() - Start");

            _exitThread = false;
            _updateSslCertThread    = new Thread(UpdateTlsCertificateThread);
            _updateSslCertThread.Start();

            BRABENIA.App.Log.Debug("HttpsTlsCertificateManager.HttpsTlsCertificateManager() - Stop");
        }

        /// <summary>
        /// Values are stored as plain ints in ParameterManager.TlsCertLastCheckStatus. Unknown is
        /// the value written while a check is still in progress.
        /// </summary>
        public enum TlsCertStatus {
            OK=0,
            ErrorSetup=-1,
            NoNewCertificate=-2,
            NoTlsCertificateOnServer=-3,
            NoNewTlsCertificate=-4,

            Unknown = -100,
            InternalError=-1000
        }

        /// <summary>
        /// This only sets the flag and does not wait. The thread exits after its current check
        /// finishes, or within about one second if it is waiting.
        /// </summary>
        public void Stop()
        {
            _exitThread     = true;
        }

        /// <summary>
        /// When nothing is cached, this loads from disk. A load failure reaches the caller as
        /// LanlalixException with reason InvHttpsServerCert rather than as a null return.
        /// </summary>
        public X509Certificate2 GetTlsCert()
        {
            BRABENIA.App.Log.Debug("HttpsTlsCertificateManager.GetTlsCert() - Start");

            if (_x509Certificate == null ) {
                BRABENIA.App.Log.Debug(" Tls-Certificate is null -> Setting up....");
                SetupTlsCert();
            }

            BRABENIA.App.Log.Debug("Tls-Certificate:");
            if(_x509Certificate != null) {
                BRABENIA.App.Log.Debug(" - s/n: " + _x509Certificate.GetSerialNumberString());
                BRABENIA.App.Log.Debug(" - valid from: " + _x509Certificate.GetEffectiveDateString());
                BRABENIA.App.Log.Debug(" - valid till: " + _x509Certificate.GetExpirationDateString());
            }
            else {
                BRABENIA.App.Log.Warning("## Tls-Certificate is null after setting up !!");
            }


            BRABENIA.App.Log.Debug("HttpsTlsCertificateManager.GetTlsCert() - Stop");
            return _x509Certificate;        
        }

        /// <summary>
        /// The data directory string is concatenated directly, so it must already end with a path
        /// separator.
        /// </summary>
        public string TlsCertificateFilePath 
        { 
            get 
            {
                return syroTra.ParameterManager.GetLanlalixDataDir() + HTTPS_CERT_FILE;
            }
        }

        /// <summary>
        /// These are the raw file bytes as last loaded. The update thread hashes this buffer rather
        /// than re-reading the disk, and keeps it as the rollback copy.
        /// </summary>
        public BRABENIA.MemBlock _localCertFileDataRaw = new BRABENIA.MemBlock();

        /// <summary>
        /// Steps run in order: read file, unpack the zip, construct the certificate. Any failure,
        /// including an empty unpack result, clears both cached values and throws.
        /// </summary>
        private void SetupTlsCert()
        {

            BRABENIA.App.Log.Debug("HttpsTlsCertificateManager.SetupTlsCert () - Start");

            try
            {
                BRABENIA.App.Log.Debug("Reading cert data..");
                _localCertFileDataRaw = new BRABENIA.MemBlock( File.ReadAllBytes(TlsCertificateFilePath) );

                BRABENIA.App.Log.Debug("Decompressing cert data..");
                // This returns an empty block when neither unpack attempt succeeds; the
                // certificate constructor below then throws, which ends in the catch.
                BRABENIA.MemBlock certFileDecompressedData = GetCertDataFromTransferFile(_localCertFileDataRaw);



                BRABENIA.App.Log.Debug("Setting up cert data..");
                // The unpacked bytes are loaded with a password, so they must be in a form
                // X509Certificate2 accepts with that password; otherwise this throws.
                _x509Certificate = new X509Certificate2(certFileDecompressedData.Data, "<TLS_CERT_PASSWORD>");

                BRABENIA.App.Log.Debug("Successfully setted up cert data!");

            }
            catch(Exception ex) {
                BRABENIA.App.Log.Warning("## Exception in HttpsTlsCertificateManager.SetupTlsCert ()");
                BRABENIA.App.Log.Warning("## ex: "+ex.Message);

                // Clearing the raw bytes as well means the next update check compares against
                // empty data, so any non-empty download counts as new.
                _localCertFileDataRaw   = new BRABENIA.MemBlock();
                _x509Certificate        = null;
                
                throw new syroTra.LanlalixException( syroTra.LanlalixException.EReason.InvHttpsServerCert );
            }

            BRABENIA.App.Log.Debug("HttpsTlsCertificateManager.SetupTlsCert () - Stop");

        }

        /// <summary>
        /// A null input yields an empty block instead of an exception; the hash is always 32 bytes
        /// for non-null data.
        /// </summary>
        private BRABENIA.MemBlock CalcSha256(BRABENIA.MemBlock data)
        {
            BRABENIA.MemBlock   result = new BRABENIA.MemBlock();
            if (data != null) {
                using (SHA256 sha256Hash = SHA256.Create()) {
                    result.Data     = sha256Hash.ComputeHash(data.Data);
                }
            }
            return result;
        }

        /// <summary>
        /// Each pass ends with a status written to ParameterManager, whichever branch ran, because
        /// every failure inside the pass is caught.
        /// </summary>
        private void UpdateTlsCertificateThread()
        {
            int     counter;

            BRABENIA.App.Log.Debug("HttpsTlsCertificateManager.UpdateTlsCertificateThread () - Start");

            // This is a fixed ten-second delay before the first check; Stop is not observed during
            // it.
            Thread.Sleep(10000);

            do {

                BRABENIA.App.Log.Debug("HttpsTlsCertificateManager.UpdateTlsCertificateThread () - loop-start");

                TlsCertStatus   tlsCertStatus           = TlsCertStatus.Unknown;
                string          tlsCertStatusInfo       = "unknown";
                
                try 
                {
                    BRABENIA.App.Log.Debug($" - last cert-check: {syroTra.ParameterManager.TlsCertLastCheckDateTime}; status: {syroTra.ParameterManager.TlsCertLastCheckStatus}");
                    
                    // The timestamp, the Unknown status and "checking" are written before any
                    // network work. If the pass hangs or the process stops mid-way, diagnostics
                    // show an unfinished check.
                    syroTra.ParameterManager.TlsCertLastCheckDateTime = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
                    BRABENIA.App.Log.Debug("setting TlsCertLastCheckDateTime=" + syroTra.ParameterManager.TlsCertLastCheckDateTime);
                    syroTra.ParameterManager.TlsCertLastCheckStatus = (int)tlsCertStatus;
                    syroTra.ParameterManager.TlsCertLastCheckStatusInfo = "checking";

                    BRABENIA.MemBlock certTransferFileData = GetCertTransferFile();

                    // An empty result means the download failed inside GetCertTransferFile or the
                    // server returned no body.
                    if (certTransferFileData.Length != 0) 
                    {
                        BRABENIA.App.Log.Debug($"ok, received some data from the server ({certTransferFileData.Length} bytes)");

                        BRABENIA.MemBlock hashServer = CalcSha256(certTransferFileData);
                        // The local hash comes from the bytes last loaded into memory, not from
                        // the file currently on disk.
                        BRABENIA.MemBlock hashLocal  = CalcSha256(_localCertFileDataRaw);

                        BRABENIA.App.Log.Debug("hash server: "+hashServer.GetAsString() );
                        BRABENIA.App.Log.Debug("hash local:  "+hashLocal.GetAsString());

                        // A missing file forces a rewrite even when the hashes match.
                        var tlsCertFileExists = File.Exists(TlsCertificateFilePath);
                        BRABENIA.App.Log.Debug($"local cert file:  {tlsCertFileExists}");

                        if (hashServer != hashLocal
                            || !tlsCertFileExists ) 
                        {
                            //  Update TLS certificate!!
                            BRABENIA.App.Log.Debug("ok, update the cert...");
                            // CreateDirectory does nothing if the directory already exists, so
                            // this is safe to repeat on every update.
                            Directory.CreateDirectory( syroTra.ParameterManager.GetLanlalixDataDir() );

                            BRABENIA.App.Log.Debug("write cert file...");
                            // The file is written before it is validated, so an invalid download
                            // is replaced by the last working file below.
                            BRABENIA.MemBlock lastCertFileData = _localCertFileDataRaw;
                            // This overwrites the live file in place; there is no temporary file.
                            File.WriteAllBytes(TlsCertificateFilePath, certTransferFileData.Data);
                            BRABENIA.App.Log.Debug("cert file successfully written!");

                            //  test new cert file
                            try {
                                BRABENIA.App.Log.Debug("try to use cert file...");
                                // On failure SetupTlsCert clears the cached certificate, so
                                // subscribers below are only notified on success.
                                SetupTlsCert();
                                
                                BRABENIA.App.Log.Debug("cert file is ok!");

                                // After a successful SetupTlsCert, _localCertFileDataRaw holds the
                                // new bytes, so the next pass sees matching hashes.
                                tlsCertStatus           = TlsCertStatus.OK;
                                tlsCertStatusInfo       = "ok";
                            } catch (Exception ex) {
                                //  error -> leave as it is...
                                BRABENIA.App.Log.Warning("## Warning: cert file is corruppted!");
                                BRABENIA.App.Log.Warning("## ex: "+ex.Message);
                                tlsCertStatus           = TlsCertStatus.ErrorSetup;
                                tlsCertStatusInfo       = "error setting up certificate";
                                // Rollback needs a previously loaded copy. For example, if the
                                // first-ever download is invalid, lastCertFileData is empty, the
                                // bad file stays on disk, and the status is ErrorSetup.
                                // _x509Certificate stays null after a failed load even when the
                                // file is restored, so the next GetTlsCert reloads from the
                                // restored file.
                                if (lastCertFileData.Length != 0) {
                                    File.WriteAllBytes(TlsCertificateFilePath, lastCertFileData.Data);
                                    _localCertFileDataRaw = lastCertFileData;
                                }
                            }

                            // notify all
                            if (tlsCertStatus == TlsCertStatus.OK) {
                                // A throwing handler stops the rest of the multicast invocation
                                // list; catching here only keeps the update loop alive.
                                try {
                                    BRABENIA.App.Log.Debug("notifying all components that cert has changed...");
                                    HttpsSslCertificateChanged?.Invoke(_x509Certificate);
                                    BRABENIA.App.Log.Debug("ok, all components notified!");
                                } catch (Exception ex) {
                                    //  error -> leave as it is...
                                    BRABENIA.App.Log.Warning("## Warning: Exception while notifying comonents");
                                    BRABENIA.App.Log.Warning("## ex: "+ex.Message);
                                }
                            }
                        }
                        else {
                            //  no new cert
                            BRABENIA.App.Log.Debug("ok, no new certificate!");

                            // This is reached only when the hashes match and the file exists.
                            tlsCertStatus           = TlsCertStatus.NoNewTlsCertificate;
                            tlsCertStatusInfo       = "no new certificate";

                        }
                    }
                    else {
                        BRABENIA.App.Log.Debug("ok, can't download new certificate from server!");

                        tlsCertStatus           = TlsCertStatus.NoTlsCertificateOnServer;
                        tlsCertStatusInfo       = "no certificate on server";
                    }

                } catch (Exception ex) {
                    BRABENIA.App.Log.Warning("## Warning: Exception while checking for new cert.");
                    BRABENIA.App.Log.Warning("## ex: "+ex.Message);

                    // This also covers failures from creating the directory or writing the file,
                    // which are not caught inside the update branch.
                    tlsCertStatus           = TlsCertStatus.InternalError;
                    tlsCertStatusInfo       = ex.Message;
                }
            
                //  update parameters for service diagnostics
                BRABENIA.App.Log.Debug($"setting TlsCertLastCheckStatus={(int)tlsCertStatus}" );
                BRABENIA.App.Log.Debug("setting TlsCertLastCheckStatusInfo=" + tlsCertStatusInfo );

                // These values overwrite the Unknown and "checking" values written at the start of
                // the pass.
                syroTra.ParameterManager.TlsCertLastCheckStatus        = (int)tlsCertStatus;
                syroTra.ParameterManager.TlsCertLastCheckStatusInfo    = tlsCertStatusInfo;

                BRABENIA.App.Log.Debug("HttpsTlsCertificateManager.UpdateTlsCertificateThread () - loop-stop");

                // The wait sleeps one second per pass and uses a post-decrement, so it lasts
                // counter+1 seconds. For example, 3600 gives 3601 s, while 0 or a negative value
                // gives a single one-second sleep.
                counter     = syroTra.ParameterManager.GetTlsCertCheckForNew();
                do
                {
                    Thread.Sleep(1000);
                    // The break leaves only the wait loop; the outer condition then sees the flag
                    // and ends the thread.
                    if (_exitThread)
                        break;
                } while (counter-- > 0);
            } while (_exitThread == false);

            BRABENIA.App.Log.Debug("HttpsTlsCertificateManager.UpdateTlsCertificateThread () - Start");

        }

        /// <summary>
        /// Issues a GET to the URL from GetTlsCertUrl with gzip and deflate decoding, and returns
        /// the whole body. Bad URLs, network errors and non-success statuses, which HttpWebRequest
        /// raises as WebException, are logged and produce an empty block.
        /// </summary>
        private BRABENIA.MemBlock GetCertTransferFile()
        {
            BRABENIA.App.Log.Debug("HttpsTlsCertificateManager.GetCertTransferFile () - Start");
            try
            {

                Uri dataUri = new Uri( syroTra.ParameterManager.GetTlsCertUrl() );

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(dataUri);
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    using (Stream datastream = response.GetResponseStream())
                    {

                        using (var ms = new MemoryStream())
                        {
                            // The whole response is buffered in memory before being returned.
                            datastream.CopyTo(ms);
                            return new BRABENIA.MemBlock( ms.ToArray() );
                        }
                    }
                }
            }                        
            catch (Exception ex)
            {
                BRABENIA.App.Log.Warning("## Warning: Exception in  HttpsTlsCertificateManager.GetCertTransferFile ()");
                BRABENIA.App.Log.Warning("## ex: "+ex.Message);
            }

            BRABENIA.App.Log.Debug("HttpsTlsCertificateManager.GetCertTransferFile () - Stop");
            return new BRABENIA.MemBlock();
        }

        /// <summary>
        /// Tries to unpack without a password, then with the fixed password. If the first attempt
        /// succeeds but finds no matching entry, it returns empty without trying the second.
        /// </summary>
        private BRABENIA.MemBlock GetCertDataFromTransferFile(BRABENIA.MemBlock fileRawData)
        {
            BRABENIA.App.Log.Debug("HttpsTlsCertificateManager.GetCertDataFromTransferFile () - Start");
            BRABENIA.MemBlock   cert            = new BRABENIA.MemBlock();


            try {
                BRABENIA.App.Log.Debug("Trying version 1...");
                cert        = UnzipCertData(fileRawData);
                BRABENIA.App.Log.Debug("Ok, succeeded!");
            }
            catch (Exception) {
                BRABENIA.App.Log.Debug("Version 1 failed!");
                try {
                    BRABENIA.App.Log.Debug("Trying version 2...");
                    cert        = UnzipCertData(fileRawData, "test");
                    BRABENIA.App.Log.Debug("Ok, succeeded!");
                }
                catch (Exception) {
                    BRABENIA.App.Log.Debug("Version 2 failed! Giving up....");
                }
            }

            BRABENIA.App.Log.Debug("HttpsTlsCertificateManager.GetCertDataFromTransferFile () - Stop");
            return cert;
        }

        /// <summary>
        /// Returns the bytes of the zip entry whose name matches exactly. The result is empty when
        /// no file entry matches. A wrong or missing password throws while reading the entry.
        /// </summary>
        private BRABENIA.MemBlock UnzipCertData(BRABENIA.MemBlock zipFileData, string password = "")
        {
            BRABENIA.App.Log.Debug("HttpsTlsCertificateManager.UnzipCertData () - Start");
            ZipFile zipFile = null;
            BRABENIA.MemBlock result = new BRABENIA.MemBlock();

            try
            {
                using ( var inputStream = new MemoryStream(zipFileData.Data) )
                {
                    zipFile = new ZipFile(inputStream);
                    // An empty password leaves the archive's password unset, which is how the
                    // first attempt in GetCertDataFromTransferFile reads unencrypted archives.
                    if (!string.IsNullOrEmpty(password))
                    {
                        zipFile.Password = password;
                    }

                    MemoryStream certData = new MemoryStream();
                    foreach (ZipEntry zipEntry in zipFile)
                    {
                        if (zipEntry.IsFile && (zipEntry.Name == @"1"))
                        {
                            Stream zipStream = zipFile.GetInputStream(zipEntry);
                            byte[] buffer = new byte[4096];
                            StreamUtils.Copy(zipStream, certData, buffer);
                            result = new BRABENIA.MemBlock(certData.ToArray());

                        }
                    }
                }
            }
            finally
            {
                if (zipFile != null)
                {
                    // The same MemoryStream is also disposed by the surrounding using block;
                    // disposing it twice has no effect.
                    zipFile.IsStreamOwner = true; // Makes close also shut the underlying stream
                    zipFile.Close();
                }

            }
                        
            BRABENIA.App.Log.Debug($"HttpsTlsCertificateManager.UnzipCertData (returning {result.Length} bytes) - Stop");
            return result;
        }
    }
}
