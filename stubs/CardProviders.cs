// Stand-in: the card-reader providers ecs.pcsc, ecs.hhd, ecs.quarelor and ecs.emv. Their card
// protocols are not part of this code and need a card reader, which this machine lacks. Each one
// checks the request's session id (SID) and then answers that no reader is attached.
using Newtonsoft.Json.Linq;

namespace syroTra
{
    class CardProviderStandIn : IProvider
    {
        private string _providerName;

        public CardProviderStandIn(string providerName)
        {
            _providerName = providerName;
        }

        public string GetProviderName()
        {
            return _providerName;
        }

        public string Process(string dataIn)
        {
            dynamic resData = new JObject();
            try
            {
                SessionManager.__sessionManager.GetSession((string)JObject.Parse(dataIn)["SID"]);
                resData.status = (int)LanlalixException.EReason.NoReader;
            }
            catch (LanlalixException ex)
            {
                resData.status = (int)ex.Reason;
            }
            return resData.ToString();
        }
    }

    class ProviderPcSc : CardProviderStandIn
    {
        public ProviderPcSc() : base("ecs.pcsc") { }
    }

    class ProviderHHD : CardProviderStandIn
    {
        public ProviderHHD() : base("ecs.hhd") { }
    }

    class ProviderQuarelor : CardProviderStandIn
    {
        public ProviderQuarelor() : base("ecs.quarelor") { }
    }

    class ProviderEmv : CardProviderStandIn
    {
        public ProviderEmv() : base("ecs.emv") { }
    }
}
