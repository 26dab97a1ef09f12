/*
 * Name/value pair stored in DbModel.DbParams and saved in JSON.
 */
using Newtonsoft.Json;

namespace Korzh.EasyQuery.Db
{
    public class DbParam
    {
        public string Name;
        public string Value;

        public DbParam() {}
    }
}
