using System;

namespace syroTra
{
    /// <summary>
    /// Service error carrying a negative EReason code. 0 means OK.
    /// </summary>
    public class LanlalixException : Exception
    {
        private EReason _reason;

        public LanlalixException(EReason reason)
        {
            this._reason = reason;
        }

        /// <summary>
        /// Settable, so a handler can reclassify an exception after it is caught.
        /// </summary>
        public EReason Reason
        {
            get { return _reason; }
            set { _reason = value; }
        }

        /// <summary>
        /// Codes in the ISO 7816 band are turned back into the card status reason and described by
        /// that type. Any other code is described by its enum name.
        /// </summary>
        public static string StatusDesc(EReason reason)
        {
            string retVal = "Unknown Error";
            // The codes are negative, so the band runs from Start (-500) down to Stop (-599). That
            // is why the comparisons look reversed.
            if (reason <= EReason.IsoExceptionStart && reason >= EReason.IsoExceptionStop)
            {
                // Subtracting the band start gives the offset: -503 - (-500) = -3, which is passed
                // on as the Iso7816Exception reason.
                retVal = BRABENIA.Iso7816Exception.StatusDesc((BRABENIA.Iso7816Exception.EReason)((int)reason - (int)EReason.IsoExceptionStart));
            }
            else
            {
                // Values that are not named in the enum come out as their number.
                retVal = $"{reason}";
            }
            return retVal;
        }

        /// <summary>
        /// All failures are negative and grouped into ranges by area. New codes must stay outside
        /// -500..-599, which StatusDesc treats as ISO 7816 statuses.
        /// </summary>
        public enum EReason
        {
            OK = 0,      /* kein Fehler */
            InvData = -5,   /* ungültige Daten */
            NotImplemented = -6,   /* nicht implementiert */
            Timeout = -7,   /* Timeout */
            InvalidSid = -10,  /* ungültige Session-Id */
            UnknownCmd = -11,  /* unbekannter Befehl */
            AccessDeniedByUser = -12,  /* durch den Benutzer verweigert */
            InvAuthData = -13,  /* ungültige Authentifizierungsdaten */
            InvPkiChallenge = -14,  /* ungültige Challenge Antwort */
            InvPkiSignature = -15,  /* ungültige Challenge Signatur */
            InvPkiNoPemFile = -16,  /* PEM Datei für PKI Authentifizierung wurde nicht gefunden */
            InvPkiNoActiveChallenge = -17,  /* keine gültige Challenge vorhanden */
            UnknownProvider = -18,  /* der angeforderte Provider ist nicht installiert */
            NoCard = -19,  /* keine Karte in Leser */
            NoReader = -20,  /* Kein Kartenleser vorhanden */
            CtapiInUseByOtherSession = -21,  /* CTAPI Kanal wird in anderer Session verwendet */
            CardLocked = -22,  /* Karte gesperrt  */
            ProviderNotLicensed = -23,  /* Provider nicht Lizensiert */
            ReaderNotLicensed = -24,  /* Leser nicht Lizensiert  */

            FeatureNotLicensed = -25,  /* Merkmal nicht Lizensiert */
            InvLicenseData = -26,  /* Lizensdaten nicht gültig */
            LicenseExpired = -27,  /* Lizenz abgelaufen */
            PcScInvFunctionRet = -28,  /* Pc/Sc Card Funktion lieferte Fehlercode */

            InvHttpsServerCert = -29,  /* Server hat unbekannt/falschen Zertifikat geliefert */


            HHDInvApdu = -30,  /* Secure HHD ungültiges APDU */
            HHDUserCancel = -31,  /* Secure HHD Chipkarten Auslesung durch den Benutzer abgebrochen */
            HHDCardNotSuopprted = -32,  /* Secure HHD Chipkarte nicht unterstützt */
            HHDCardError = -33,  /* Secure HHD unbekannter Kartenfehler */
            HHDCardPinError = -34,  /* Secure HHD PIN Error */
            HHDReaderNotSupported = -35,  /* Secure HHD Verbundener Kartenleser nicht unterstützt */
            HHDUnknownRsp = -36,  /* Secure HHD unbekannte Antwort */
            /// <summary>
            /// -37 is not assigned.
            /// </summary>
            HHDNoCard = -38,  /* Secure HHD keine Chipkarte vorhanden */

            HHDCardLocked = -39,  /* Secure HHD Karte gesperrt */

            TidNotValid = -50,  /* Terminal ID nicht valide */
            TidNoActiveStations = -51,  /* ungültige Terminal ID Stationen nicht aktiv */
            TidNoActiveConsole = -52,  /* ungültige Terminal ID keine Anmeldung an der Konsole */

            LicFastUserSwitching = -60,  /* Lizenz ueberschritten Anzahl aktiver fast user switching sessions */
            LicRemoteSession = -61,  /* Lizenz ueberschritten  Anzahl aktiver remote desktop sessions */



            TimeCardSelectAID = -71,    /* chip Card select AID failed */
            TimeCardGetUID = -72,    /* chip Card AID get UID failed */
            TimeCardAuthenticate = -73,    /* chip Card AID authenticate failed */
            TimeCardReadCardID = -74,    /* chip Card AID read card ID failed */
            TimeCardCardLocked = -75,    /* Time Card cadr locked */
            TimeCardChangeKey = -76,    /* Time Card change key failed */
            TimeCardCreateApp = -77,    /* Time Card create app failed */
            TimeCardWrongCard = -78,    /*wrong card without application */
            TimeCardWriteFile1 = -79,    /*write file failed */
            TimeCardWriteFile2 = -80,    /*write file failed */
            TimeCardWriteFile3 = -81,    /*write file failed */
            TimeCardDeleteApp = -82,    /* Time Card delete app failed */
            TimeCardSelectPiccAID = -83,    /* Time Card select PICC AID failed */
            TimeCardFormatPicc = -84,    /* Time Card format PICC failed */



            PeIdSelect1 = -91,    /* PeId, select efId_DG1      	 */
            PeIdSelect2 = -92,    /* PeId, select efId_DG2      	   */
            PeIdSelect3 = -93,    /* PeId, select EF_DG14      	 */
            PeIdSelect4 = -94,    /* PeId, set mse auth        	   */
            PeIdSelect5 = -95,    /* PeId, get key model       	   */
            PeIdSelect6 = -96,    /* PeId, mutauth             	   */
            PeIdSelect7 = -97,    /* PeId, select ccc          	   */
            PeIdSelect8 = -98,    /* PeId, select EF.com       	   */
            PeIdSelect9 = -99,    /* PeId, select		EF.startingpoint  */
            PeIdReadMRZFile = -100,   /* PeId, read MRZ Data File  */
            PeIdReadImageFile = -101,   /* PeId, read image File   */
            PeIdEstablishPage0 = -102,   /* PeId, chipGoStart_establishpage0*/
            PeIdEstablishPage1 = -103,   /* PeId, chipGoStart_establishpage1*/
            PeIdSelect10 = -110,	/* select EF_DG15				 */
            PeIdSelect11 = -111,	/* select EF_SOD				 */
            PeIdSelect12 = -112,	/* select EF_DG7				 */
            PeIdVerifyPin = -120,	/*move verify pin to here		 */
            PeIdModifyPin = -121,	/*move modify pin to here		 */

            PeIdSignSelect0 = -130, /* peid sign, select efId_DG1    */
            PeIdSignSelect1 = -131, /* peid sign, select efId_DG2    */
            PeIdSignSelect2 = -132, /* peid sign, select efId_EID    */
            PeIdSignSelect3 = -133, /* peid sign, select EF_ObjSys    */
            PeIdSignSelect4 = -134, /* peid sign, select EF_KEYmeta   */
            PeIdSignSelect5 = -135, /* select el_eif_privkeys*/
            PeIdSignManageSecruityEnv1 = -136, /* peid sign, Manage Secruityenv1    */
            PeIdSignManageSecruityEnv2 = -137, /* peid sign, Manage Secruityenv2    */
            PeIdSignExec = -138, /* peid sign, Compute digital signature    */
            PeIdSignVerifyPin = -139, /* peid sign verify pin */
            PeIdSignInKeyType = -140, /* peid sign invalid key type */
            PeIdSignInvalidEFdir = -141, /* peid sign invalid EFdir file */
            PeIdSignNoRootCert = -142,  /* peid sign root cert not found */

            PeIdCardRemoved = -150,  /* PeIdCardRemoved */
            PeidWrongSigningOptions = -160,  /* PeidWrongSigningOptions */
            PeIdInvDataLen = -161,  /* PeIdInvDataLen */
            PeIdNotInit = -162,  /* Pe Id not initialred for signing	 */

            EmvNoEmvCard = -200, /* no EMV card	*/
            EmvMainTag = -201, /* no main tag found */
            EmvInvTagLen = -202, /* invalid tag length */
            EmvTagAfl = -203, /* AFL is not multiple of four */
            EmvRspSelectAID = -204, /* response to select AID */
            EmvNoTag6F = -205, /* tag 6F not found		 */
            EmvRspReadFile = -206, /* response to read file */
            EmvNoTag70 = -207, /* tag 70 not found		 */
            EmvRspGPO = -208, /* response to GPO   */
            EmvNoTag77 = -209, /* tag 77 not found	     */





            QuarelorCardIDIncorrect = -300, /* wrong card */
            QuarelorInvID = -301, /* invalid ID */
            QuarelorCardReadCard = -302, /* card read failed */
            QuarelorSamError = -303, /* cannot open SAM */
            QuarelorCardError = -304, /* Card failure */
            QuarelorLenError = -305, /* Length error */


            /* ISO Status exceptions >>>>> */   /* Iso7816 Rsp Code Status mit reason_code + MJ_ISO7816_EXCEPTION_START zurückgeliefert */
            IsoExceptionStart = -500, /* ISO 7816 Start */
            /// <summary>
            /// The whole range -500..-599 is reserved: any code inside it is decoded as an ISO
            /// status rather than by name.
            /// </summary>
            IsoExceptionStop = -599, /* ISO 7816 Stop */
            /* <<<<< ISO Status exceptions  */

            Exception = -1000, /* Allgemeiner Fehler einer Exception */
            InvStatus = -1001, /* Allgemeiner Fehler Status ungültig */

            /// <summary>
            /// Defined last but valued -1. Code that relies on declaration order rather than value
            /// would treat it as the largest code.
            /// </summary>
            Unknown = -1, /* Unbekannter Fehler */
        }
    }
}
