/*
 * Callback type for methods that take one object argument and return nothing.
 */
namespace Cinema
{
    public delegate void Object1Delegate(object param1);
}
