/*
 * Names the three on-disk states of a crash record: Created, Enriched and Sending.
 */
using log4net;
using log4net.Config;
using Newtonsoft.Json;

namespace IxneVia.Client.CommonUtils.Logging
{
    public enum eExceptionLogStatus
    {
        Created,
        Enriched,
        Sending
    }
}
