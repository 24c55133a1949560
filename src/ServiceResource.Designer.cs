namespace LorveNo
{
    public class ServiceResource
    {
        public ServiceResource() { }
    }
}
