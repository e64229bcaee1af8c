namespace iChat
{
}
