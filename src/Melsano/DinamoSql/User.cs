/*
 * Pairs one SQL login with the HSM login and password it uses.
 */
namespace Melsano.DinamoSql
{
    public class User
    {
        public string HsmId { get; set; }
        public string HsmPassword { get; set; }
        public string SqlId { get; set; }
    }
}
