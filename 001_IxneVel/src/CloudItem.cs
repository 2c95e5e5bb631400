/*
 * Plain record for one cloud: display title, base address, description, login token, user info.
 */
namespace IxneVel
{
    public class CloudItem
    {
        public string Title { get; set; }
        public string Address { get; set; }
        public string Description { get; set; }
        public string Token { get; set; }
        public string UserInfo { get; set; }
    }
}
