namespace Carbon.Core.Services
{
    /// <summary>
    /// Something that uses a service of type T, which the host binds and unbinds.
    /// </summary>
    public interface IUse<T>
    {
        void Bind(T service);
        void Unbind(T service);
    }

    /// <summary>
    /// Lets Bind and Unbind be called on classes that implement IUse&lt;T&gt; explicitly.
    /// </summary>
    public static class UseExtensions
    {
        public static void Bind<T>(this IUse<T> user, T service)
        {
            user.Bind(service);
        }

        public static void Unbind<T>(this IUse<T> user, T service)
        {
            user.Unbind(service);
        }
    }
}
