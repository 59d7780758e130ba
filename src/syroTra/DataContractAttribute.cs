using System;

namespace syroTra
{
    // mono has no WCF support, but we need some of the attributes
    // the following classes are used for syntax compatibility only for mono
    [AttributeUsage(AttributeTargets.All)]
    public class DataContractAttribute : System.Attribute
    {
        public DataContractAttribute()
        {
        }
    }

    /// <summary>
    /// These attributes take no arguments, so uses that pass named values such as Name or Order
    /// will not compile against them.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public class DataMember : System.Attribute
    {
        public DataMember()
        {
        }
    }

    [AttributeUsage(AttributeTargets.All)]
    public class ServiceContract : System.Attribute
    {
        public ServiceContract()
        {
        }
    }

    [AttributeUsage(AttributeTargets.All)]
    public class OperationContract : System.Attribute
    {
        public OperationContract()
        {
        }
    }
}
