/*
 * Callback type for methods that take two object arguments and return nothing.
 */
namespace Cinema
{
    public delegate void Object2Delegate(object param1, object param2);
}
