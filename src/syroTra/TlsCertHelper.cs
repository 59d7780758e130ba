/*
 * Declares a class with only an empty public constructor and no members.
 */
namespace syroTra
{
    public class TlsCertHelper
    {
        public TlsCertHelper()
        {
        }
    }
}
