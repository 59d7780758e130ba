/*
 * Internal contract for a named provider that maps one input string to one output string.
 */
namespace syroTra
{
    interface IProvider
    {
        string Process(string dataIn);
        string GetProviderName();
    }
}
