/*
 * Wraps the ParamList returned by an invocation and reads its known entries as typed properties.
 * The text properties return null when Data is null.
 */
namespace FENDANIA.Client.Core
{
    public class InvokeData
    {
        public ParamList Data { get; }

        public string Confirmation => Data?.GetParam("Confirmation");

        public string ResultMessage => Data?.GetParam("ResultMessage");

        public string CopyData => Data?.GetParam("CopyData");

        public FunctionResult FunctionResult
        {
            get
            {
                var v = Data?.GetParam("FunctionResult");
                // The entry holds the enum number, so "2" becomes Back. An empty or missing entry
                // gives None.
                if (!string.IsNullOrEmpty(v))
                    return (FunctionResult) byte.Parse(v);
                return FunctionResult.None;
            }
        }


        public bool ResetBarCode => Extensions.StringToBoolean(Data?.GetParam("ResetBarCode"));
        
        public bool RefreshFunction => Extensions.StringToBoolean(Data?.GetParam("RefreshFunction"));

        public InvokeData(ParamList paramList)
        {
            Data = paramList;
        }
    }
}
