/*
 * Holds process-wide license state in static fields that callers set and read back through
 * matching static properties. Clear returns the license values to defaults. The load methods hand
 * license bytes to a new ReleaseLicenseProvider, and the invalidate, confirmation and reactivate
 * calls forward to static provider methods. LicenseLoaded notifies LoadLicenseEvent subscribers
 * with loaded bytes. The constructor is private, so all state is shared through the type itself.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Security.Cryptography;
using System.IO;

namespace License;

internal class Status
{
    /// <summary>
    /// Handler signatures for the four public events below; each event shares its name stem with a
    /// static method of this class.
    /// </summary>
    public delegate string InvalidateLicenseEventHandler();
    public delegate bool CheckConfirmationCodeEventHandler(string harwareID, string confirmationCode);
    public delegate void LoadLicenseEventHandler(byte[] license);
    public delegate bool ReactivateLicenseEventHandler(string code);

    #region Fields
    static private bool licensed = false;
    static private bool evaluationLockEnabled = false;
    static private bool expirationDateLockEnabled = false;
    static private bool useCountLockEnabled = false;
    static private bool instanceCountLockEnabled = false;
    static private bool hardwareLockEnabled = false;
    static private int evaluationTime = 0;
    static private int evaluationTimeCurrent = 0;
    /// <summary>
    /// Two separate hardware ID strings: hardwareID is left untouched by Clear, while
    /// license_HardwareID is reset there along with the other license values.
    /// </summary>
    static private string hardwareID = "";
    static private string license_HardwareID = "";
    /// <summary>
    /// Use and instance counts start at 1, 0 and 1, the same values Clear restores.
    /// </summary>
    static private int numberOfUses = 1;
    static private int numberOfInstances = 0;
    static private int numberOfUsesCurrent = 1;
    static private EvaluationType evaluationType = EvaluationType.Trial_Days;
    /// <summary>
    /// Set to the current local time when the class is first used, and again on each Clear call.
    /// </summary>
    static private DateTime expirationDate = System.DateTime.Now;
    /// <summary>
    /// Clear swaps in a new empty SortedList instead of emptying this one, so a list obtained
    /// earlier through KeyValueList keeps its old entries.
    /// </summary>
    static private SortedList keyValueList = new SortedList();
    /// <summary>
    /// Starts empty rather than null, so License returns an array until a caller assigns null.
    /// </summary>
    static private byte[] licenseData = new byte[0];

    static private bool expired = false;
    static private bool hardwareNotMatched = false;
    #endregion

    /// <summary>
    /// Private so the class is used only through its static members.
    /// </summary>
    private Status()
    {
    }

    #region Clear
    /// <summary>
    /// Resets the license values to their starting values, except that hardwareID keeps whatever
    /// was last set and license_HardwareID gets a fixed placeholder instead of its initial empty
    /// string.
    /// </summary>
    static internal void Clear()
    {
        licensed = false;
        evaluationLockEnabled = false;
        expirationDateLockEnabled = false;
        useCountLockEnabled = false;
        instanceCountLockEnabled = false;
        hardwareLockEnabled = false;
        expired = false;
        hardwareNotMatched = false;
        evaluationTime = 0;
        evaluationTimeCurrent = 0;

        license_HardwareID = "00-00-00-00-00-00-00-00";
        numberOfUses = 1;
        numberOfInstances = 0;
        numberOfUsesCurrent = 1;
        evaluationType = EvaluationType.Trial_Days;	
        expirationDate = System.DateTime.Now;	
        keyValueList = new SortedList();
        licenseData = new byte[0];
    }
    #endregion


    #region InvalidateLicenseEvent
    static public event InvalidateLicenseEventHandler InvalidateLicenseEvent;

    /// <summary>
    /// Forwards to the provider's static InvalidateLicense and returns its string result.
    /// </summary>
    static public string InvalidateLicense()
    {
        return ReleaseLicenseProvider.InvalidateLicense();
    }
    #endregion

    #region CheckConfirmationCodeEvent
    static public event CheckConfirmationCodeEventHandler CheckConfirmationCodeEvent;

    static public bool CheckConfirmationCode(string hardwareID, string confirmationCode)
    {
        return ReleaseLicenseProvider.CheckConfirmationCode(hardwareID, confirmationCode);
    }
    #endregion

    /// <summary>
    /// Raises LoadLicenseEvent with the given bytes when at least one handler is attached; with
    /// none attached it does nothing.
    /// </summary>
    internal static void LicenseLoaded(byte[] license)
    {
        if (LoadLicenseEvent != null)
        {
            LoadLicenseEvent(license);
        }
    }

    /// <summary>
    /// True when at least one LoadLicenseEvent handler is attached.
    /// </summary>
    internal static bool LicenseLoadEventAttached()
    {
        return LoadLicenseEvent != null;
    }

    #region LoadLicenseEvent
    static public event LoadLicenseEventHandler LoadLicenseEvent;

    /// <summary>
    /// A null or empty argument is replaced by a one-byte array holding zero, so the provider
    /// always gets at least one byte; any other array is passed on as is, not copied.
    /// </summary>
    static public void LoadLicense(byte[] license)
    {
        byte[] licenseCopy = license;
        if (license == null || license.Length == 0) {
            licenseCopy = new byte[1];
        }

        new ReleaseLicenseProvider().LoadLicense(licenseCopy);
    }
    #endregion

    #region ReactivateLicenseEvent
    static public event ReactivateLicenseEventHandler ReactivateLicenseEvent;

    static public bool ReactivateLicense(string code)
    {
        return ReleaseLicenseProvider.ReactivateLicense(code);
    }
    #endregion

    #region LoadLicense
    /// <summary>
    /// Reads the whole file into an array sized from the stream length, then goes through the byte
    /// overload, so an empty file ends up as the one-byte array there. A missing file makes the
    /// FileStream constructor throw.
    /// </summary>
    static public void LoadLicense(String path)
    {
        FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read);
        byte[] license = new byte[fileStream.Length];
        fileStream.Read(license, 0, license.Length);
        fileStream.Close();
        LoadLicense(license);
    }
    #endregion

    #region Expired
    static public bool Expired
    {
        get
        {
            return expired;
        }
        set
        {
            expired = value;
        }
    }
    #endregion

    #region HardwareNotMatched
    static public bool HardwareNotMatched
    {
        get
        {
            return hardwareNotMatched;
        }
        set
        {
            hardwareNotMatched = value;
        }
    }
    #endregion

    #region Licensed
    static public bool Licensed
    {
        get
        {
            return licensed;
        }
        set
        {
            licensed = value;
        }
    }
    #endregion

    #region HardwareID
    static public string HardwareID
    {
        get
        {
            return hardwareID;
        }
        set
        {
            hardwareID = value;
        }
    }
    #endregion

    #region License_HardwareID
    static public string License_HardwareID
    {
        get
        {
            return license_HardwareID;
        }
        set
        {
            license_HardwareID = value;
        }
    }
    #endregion

    #region Evaluation_Lock_Enabled
    static public bool Evaluation_Lock_Enabled
    {
        get
        {
            return evaluationLockEnabled;
        }
        set
        {
            evaluationLockEnabled = value;
        }
    }
    #endregion

    #region Expiration_Date_Lock_Enable
    static public bool Expiration_Date_Lock_Enable
    {
        get
        {
            return expirationDateLockEnabled;
        }
        set
        {
            expirationDateLockEnabled = value;
        }
    }
    #endregion

    #region Number_Of_Uses_Lock_Enable
    static public bool Number_Of_Uses_Lock_Enable
    {
        get
        {
            return useCountLockEnabled;
        }
        set
        {
            useCountLockEnabled = value;
        }
    }
    #endregion

    #region Number_Of_Instances_Lock_Enable
    static public bool Number_Of_Instances_Lock_Enable
    {
        get
        {
            return instanceCountLockEnabled;
        }
        set
        {
            instanceCountLockEnabled = value;
        }
    }
    #endregion

    #region Hardware_Lock_Enabled
    static public bool Hardware_Lock_Enabled
    {
        get
        {
            return hardwareLockEnabled;
        }
        set
        {
            hardwareLockEnabled = value;
        }
    }
    #endregion


    #region Evaluation_Time
    static public int Evaluation_Time
    {
        get
        {
            return evaluationTime;
        }
        set
        {
            evaluationTime = value;
        }
    }
    #endregion

    #region Evaluation_Time_Current
    static public int Evaluation_Time_Current
    {
        get
        {
            return evaluationTimeCurrent;
        }
        set
        {
            evaluationTimeCurrent = value;
        }
    }
    #endregion

    #region Number_Of_Uses_Current
    static public int Number_Of_Uses_Current
    {
        get
        {
            return numberOfUsesCurrent;
        }
        set
        {
            numberOfUsesCurrent = value;
        }
    }
    #endregion

    #region Number_Of_Uses
    static public int Number_Of_Uses
    {
        get
        {
            return numberOfUses;
        }
        set
        {
            numberOfUses = value;
        }
    }
    #endregion

    #region Number_Of_Instances
    static public int Number_Of_Instances
    {
        get
        {
            return numberOfInstances;
        }
        set
        {
            numberOfInstances = value;
        }
    }
    #endregion

    #region Evaluation_Type
    static public EvaluationType Evaluation_Type
    {
        get
        {
            return evaluationType;
        }
        set
        {	
            evaluationType = value;
        }
    }
    #endregion

    #region License
    /// <summary>
    /// Returns the stored array itself, so changes a caller makes to the returned bytes also change
    /// the stored license data.
    /// </summary>
    static public byte[] License
    {
        get
        {
            return licenseData;
        }
        set
        {	
            licenseData = value;
        }
    }
    #endregion

    #region Expiration_Date
    static public DateTime Expiration_Date
    {
        get
        {
            return expirationDate;
        }
        set
        {	
            expirationDate = value;
        }
    }
    #endregion

    #region KeyValueList
    static public SortedList KeyValueList
    {
        get
        {
            return keyValueList;
        }
        set
        {	
            keyValueList = value;
        }
    }
    #endregion

    #region GetHardwareID
    /// <summary>
    /// Passes the flags to HardwareIdentifier.Compute in a different order (hd, ram, motherBoard,
    /// processor) from the one this method takes; the result is returned only and not stored in
    /// HardwareID.
    /// </summary>
    static public string GetHardwareID(bool motherBoard, bool hd, bool processor, bool ram)
    {
        return HardwareIdentifier.Compute(hd, ram, motherBoard, processor);
    }
    #endregion
}
