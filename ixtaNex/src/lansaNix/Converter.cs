using System;

namespace lansaNix
{

    public static class ClassConverter<T>
    {

        public static T fromObject(Object pbj)
        {
            if (pbj == null)
                return (T)pbj;

            var externalType = typeof(T).Assembly.GetType(typeof(T).Namespace + "." + pbj.GetType().FullName.Substring(pbj.GetType().FullName.IndexOf('.') + 1));
            return (T)Converter.importData(pbj, externalType);
        }

        public static T[] fromArObject(Object pbj)
        {
            T[] externalView=null;

            if (pbj != null)
            { 
                externalView = new T[((object[])pbj).Length];

                for (int i = 0; i < externalView.Length; i++)
                {
                    externalView[i] = fromObject(((object[])pbj)[i]);
                }
            }

            return externalView;
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:vim25")]
    public static class Converter
    {
        public static Object importData(Object internalView, Type xt)
        {
            Object externalView = null;

            if (internalView != null)
            {
                Type it = internalView.GetType();
                externalView = xt.GetConstructor(Type.EmptyTypes).Invoke(new object[] { });

                System.Reflection.PropertyInfo[] fields = xt.GetProperties();

                for (int i = 0; i < fields.Length; i++)
                {
                    importDataSpec(internalView, externalView, it, fields, i);
                }
            }

            return externalView;
        }

        private static void importDataSpec(object internalView, object externalView, Type it, System.Reflection.PropertyInfo[] fields, int i)
        {
            string name = fields[i].Name;
            System.Reflection.PropertyInfo property = it.GetProperty(name);

            // property is not always present
            if (property != null)
            {
                Object value = property.GetValue(internalView, null);

                if (value != null)
                {
                    if (value.GetType().Namespace.Contains("VimApi"))
                    {
                        VimApi60.ManagedObjectReference dummy = new VimApi60.ManagedObjectReference();
                        setProperty(externalView, fields, i, value, dummy);
                    }
                    else if (value.GetType().Namespace.Contains("lansaNix"))
                    {
                        setProperty(externalView, fields, i, value, externalView);
                    }
                    else if (fields[i].GetSetMethod() != null)
                    {
                        fields[i].SetValue(externalView, value, null);
                    }
                    else
                    {
                        NTrace.post(NTrace.LEVEL_CONFIG, "CND", "Fild " + fields[i].Name + " don't have set method");
                    }
                }
            }
        }

        private static void setProperty(object externalView, System.Reflection.PropertyInfo[] fields, int i, object value, object ai)
        {
            Type t2 = ai.GetType().Assembly.GetType(ai.GetType().Namespace + "." + value.GetType().Name);
            if (t2.IsArray)
            {
                Array ar1 = (Array)value;

                if (ar1.Length == 0)
                {
                    Type tt = ai.GetType().Assembly.GetType(externalView.GetType().Namespace + "." + ar1.GetType().Name.Replace("[]", ""));

                    if (tt == null)
                    {
                        tt = fields[i].PropertyType.GetElementType();
                    }

                    fields[i].SetValue(externalView, Array.CreateInstance(tt, 0), null);
                }
                else
                {
                    Type tt = ai.GetType().Assembly.GetType(externalView.GetType().Namespace + "." + ar1.GetType().Name.Replace("[]", ""));
                    if (tt==null)
                    {
                        tt = fields[i].PropertyType.GetElementType();
                    }
                    Array ar2 = Array.CreateInstance(tt, ar1.Length);

                    for (int j = 0; j < ar1.Length; j++)
                    {
                        object o1 = ar1.GetValue(j);
                        Type ar1ValueType = ai.GetType().Assembly.GetType(externalView.GetType().Namespace + "." + ar1.GetValue(j).GetType().Name);
                        if (ar1ValueType != null && ar1ValueType.IsEnum)
                        {
                            ar2.SetValue(Enum.ToObject(ar1ValueType, o1), j);
                        }
                        else
                        {
                            // External Array value is set with recursive call ... 
                            ar2.SetValue(importData(o1, ar1ValueType), j);
                        }
                    }

                    fields[i].SetValue(externalView, ar2, null);
                }
            }
            else if (t2.IsEnum)
            {

                fields[i].SetValue(externalView, value, null);
            }
            else
            {
                fields[i].SetValue(externalView, importData(value, t2), null);
            }

        }

    }

}
