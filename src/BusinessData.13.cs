public partial class BusinessData
{
}
