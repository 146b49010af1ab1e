namespace EvmeTor.Market.Core
{
    /// <summary>
    /// Base of every settings class that a task or a monitor is configured with.
    /// </summary>
    public abstract class MGConfig
    {
    }
}
