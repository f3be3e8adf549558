using System;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace global.helper
{
    public enum CallByType
    {
        Method
    }

    public static class Utils
    {
        //Invoca por nombre el metodo de la clase del objeto y devuelve su resultado.
        public static object CallByName(object ObjectRef, string ProcName, CallByType UseCallType, object[] Args)
        {
            MethodInfo _method = ObjectRef.GetType().GetMethod(ProcName);
            if (_method == null) throw new MissingMethodException(ObjectRef.GetType().Name, ProcName);
            try
            {
                return _method.Invoke(_method.IsStatic ? null : ObjectRef, Args);
            }
            catch (TargetInvocationException ex)
            {
                //La excepcion del metodo llega al llamador con su propio mensaje
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        //Ultimos n caracteres, o toda la cadena si es mas corta.
        public static string GetRight(string Value, int Length)
        {
            if (Value.Length <= Length) return Value;
            return Value.Substring(Value.Length - Length);
        }
    }
}
