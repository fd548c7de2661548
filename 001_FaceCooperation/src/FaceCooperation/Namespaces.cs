// Namespaces that the files import and that hold nothing of this program: the vendor library's
// (Onshi, OnshiAuth.Api) and the resources' (Communications_Resources).
namespace Onshi { }
namespace OnshiAuth.Api { }
namespace Communications_Resources { }
