// Stand-in for the vendor's card-authentication engine, which is not available here: the
// project's own simulator, driven over TCP 127.0.0.1:3339 (OnshiAuthTesting), reporting the stub
// version that the program accepts.
namespace FaceCooperation
{
    public class OnshiAuthEngineImpl : OnshiAuthEngineTest
    {
        public OnshiAuthEngineImpl() : base(true)
        {
            testingState.version = Config.stubVer;
        }
    }
}
