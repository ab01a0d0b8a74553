using WalabotAPI_NET;

namespace WalabotDemo
{
    // an antenna pair as the Raw Data tab lists it
    public class AntennaPairInfo
    {
        public AntennaPair pair;
        public bool isSelected = false;
        public string title;

        public AntennaPairInfo(AntennaPair pair)
        {
            this.pair = pair;
            title = "Tx " + pair.txAntenna + " - Rx " + pair.rxAntenna;
        }

        public override string ToString()
        {
            return title;
        }
    }
}
