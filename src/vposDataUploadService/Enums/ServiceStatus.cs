/*
 * Lists the statuses a monitor reports; each carries a short Description word and an EnumTips
 * sentence that EnumExtractor reads.
 */
using EvmeTor.Ming.Core;
using System.ComponentModel;

namespace EvmeTor.DataService.vposDataUploadService.Enums
{
    public enum ServiceStatus
    {
        [Description("running")]
        [EnumTips("The data service is running.")]
        Running,

        [Description("stopped")]
        [EnumTips("The data service has stopped.")]
        Stopped
    }
}
