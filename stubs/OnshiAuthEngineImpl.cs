// Stand-in for the vendor's card-authentication engine, which is not available here: the
// project's own simulator, driven over TCP 127.0.0.1:3339 (OnshiAuthTesting), reporting the stub
// version that the program accepts, and serving the service's files from onshi/<vendorId>.
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace FaceCooperation
{
    public class OnshiAuthEngineImpl : OnshiAuthEngineTest
    {
        public OnshiAuthEngineImpl() : base(true)
        {
            testingState.version = Config.stubVer;
        }

        /// <summary>
        /// The text of onshi/&lt;vendorId&gt; in the working folder where that file is there (e.g.
        /// onshi/ATL_MNP_INFO), else the simulator's accuracy text; the status is the simulator's.
        /// </summary>
        public override async Task<(OnshiError, string)> GetAccuracyFile(string readerName, string vendorId, CancellationToken token)
        {
            string path = Path.Combine("onshi", vendorId);
            if (!File.Exists(path))
            {
                return await base.GetAccuracyFile(readerName, vendorId, token);
            }
            return (testingState.getAccuracyFileResponse, File.ReadAllText(path));
        }
    }
}
