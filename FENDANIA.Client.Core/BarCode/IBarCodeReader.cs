/*
 * Contract for a bar code reader with Init, Close and an OnReadBarCode event carrying
 * ReadBarCodeArgs.
 */
namespace FENDANIA.Client.Core.BarCode
{
    public delegate void BarCodeReadHandler(object sender, ReadBarCodeArgs e);
    
    public interface IBarCodeReader
    {
        event BarCodeReadHandler OnReadBarCode;
    
        void Init();

        void Close();
    }
}
