/*
 * Declares a builder whose single call returns an MQDataService.
 */
namespace EvmeTor.Market.Assist.Service
{
    public interface IDataServiceBuilder
    {
        MQDataService Build();
    }
}
