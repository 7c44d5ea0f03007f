/*
 * Body for the renew call; the lowercase property names serialize as written.
 */
namespace Licensing.Common.SDK.Models{
    public class RenewRequest {
        public int id { get; set; }

        public int regid { get; set; }
    }
}
