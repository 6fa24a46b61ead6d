/*
 * Declares the public class DbHelper, which has no members.
 */
namespace iShopFsPOS.DAL
{
    public class DbHelper
    {
    }
}
