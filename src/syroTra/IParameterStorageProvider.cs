/*
 * Stores parameters by StorageType and name. Getters take a caller-supplied default, and setters
 * return a bool; each has string and int variants.
 */
using static syroTra.ParameterManager;

namespace syroTra
{
    public interface IParameterStorageProvider
    {
        string GetParam(StorageType storageType, string paramName, string defaultValue);
        int GetParamInt(StorageType storageType, string paramName, int defaultValue);
        bool SetParam(StorageType storageType, string paramName, string value);
        bool SetParamInt(StorageType storageType, string paramName, int value);
    }
}
