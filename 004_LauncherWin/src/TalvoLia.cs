// MainClass.cs imports the namespace TalvoLia, which the launcher declares nowhere else.
namespace TalvoLia
{
}
