/*
 * Holds the status codes that Updater sets after each check, fetch and install, which UpdatePage
 * then reads.
 */
namespace MLoaderNF;
internal class Error
{
    public Error()
    {
        
    }
    public enum Status
    {
        ERROR_SUCCESS = 0,
        ERROR_EMPTY_LOCAL_HASH = 1,
        ERROR_EMPTY_REMOTE_HASH = 2,
        ERROR_NET_FAILURE = 3,
        ERROR_NEED_UPDATE = 4,
        ERROR_LATEST = 5,
        ERROR_INVAILD_BASE_DIR = 6,
        ERROR_GET_LATEST_FAILURE = 7
    }
}
