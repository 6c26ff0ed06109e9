namespace IxtaNex
{
}
