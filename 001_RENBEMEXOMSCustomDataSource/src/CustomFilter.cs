/*
 * Turns a filter written as a C# boolean expression into an IDataFilter. It generates a small
 * class derived from DataFilterBase, compiles it in memory with the CodeDOM C# compiler and
 * creates an instance. Compiled filters are cached in a static dictionary keyed by item type and
 * filter text, so each distinct pair is compiled once per process. FilterInfo bundles a filter
 * with its argument values and a Unique flag. CustomFilterException carries the compiler errors
 * together with the generated source.
 */
using System;
using Microsoft.CSharp;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Text;
using System.Reflection;


namespace RENBEMEX.OMS.CustomDataSource
{
    /// <summary>
    /// The hash uses only the filter text, while Equals requires both the type and the text to
    /// match. The same text used for two types therefore shares a hash bucket but gives two
    /// separate cache entries.
    /// </summary>
    class FilterKey
    {
        private Type T;
        private string Filter;
        public FilterKey(Type t, string filter)
        {
            T = t; Filter = filter;
        }
        public override int GetHashCode()
        {
            return Filter.GetHashCode();
        }
        public override bool Equals(object obj)
        {
            FilterKey fobj = obj as FilterKey;
            if (fobj == null)
                return false;

            if (T.Equals(fobj.T) && Filter.Equals(fobj.Filter))
                return true;
            else
                return false;
        }
    }

    public class FilterInfo
    {
        private IDataFilter m_DataFilter = null;
        public IDataFilter DataFilter
        {
            get { return m_DataFilter; }
            set { m_DataFilter = value; }
        }

        private object[] m_FilterValues = null;
        public object[] FilterValues
        {
            get { return m_FilterValues; }
            set { m_FilterValues = value; }
        }

        private bool m_Unique = false;
        public bool Unique
        {
            get { return m_Unique; }
            set { m_Unique = value; }
        }

        public FilterInfo()
        {
        }        
    }

    /// <summary>
    /// Source holds the generated C# text that failed to compile, so callers can show it next to
    /// the error message.
    /// </summary>
    public class CustomFilterException : Exception
    {
        private string m_Source;
        public string Source
        {
            get { return m_Source; }
        }
        public CustomFilterException(string exception, string source)
            : base(exception)
        {
            m_Source = source;
        }
    }

    class CustomFilter
    {
        /// <summary>
        /// Static and shared by all callers for the life of the process. Entries are only ever
        /// added, never removed.
        /// </summary>
        static IDictionary<FilterKey, IDataFilter> FilterCache;

        static CustomFilter()
        {
            FilterCache = new Dictionary<FilterKey, IDataFilter>();
        }
        internal static IDataFilter GetFilter(Type t, string filter)
        {
            FilterKey fkey= new FilterKey(t, filter);
            IDataFilter idf;
            // On a cache miss, TryGetValue leaves idf null, which triggers compilation below.
            FilterCache.TryGetValue(fkey, out idf);
            if (idf == null)
            {
                string cfNamespace = "RENBEMEX.OMS.CustomDataSource.CustomFilters";
                string cfName = "CSFilter";
                // For example, filter "item.Qty > 10" on type Order produces a Filter body of
                // "Order item = x as Order; return item.Qty > 10;". The expression can therefore
                // use item, the values array and the inherited IN method.
                StringBuilder srcbuilder = new StringBuilder();
                srcbuilder.AppendLine("using " + t.Namespace + ";");
                srcbuilder.AppendLine("using RENBEMEX.OMS.CustomDataSource;");
                srcbuilder.AppendLine("namespace " + cfNamespace);
                srcbuilder.AppendLine();
                srcbuilder.AppendLine("{");
                srcbuilder.AppendLine("public class " + cfName + ":DataFilterBase");
                srcbuilder.AppendLine("{");
                srcbuilder.AppendLine("   public " + cfName + "()");
                srcbuilder.AppendLine("   {");
                // The filter is also embedded as a verbatim string literal with its quotes
                // doubled, so FilterString returns the original text.
                srcbuilder.AppendLine("       m_FilterString= @\"" + filter.Replace("\"", "\"\"") + "\";");
                srcbuilder.AppendLine("   }");
                srcbuilder.AppendLine("   public override bool Filter(object x, params object[] values)");
                srcbuilder.AppendLine("   {");
                // Uses the short type name, which resolves through the using directive for
                // t.Namespace emitted above. If x is not of type t, item is null inside the
                // expression.
                srcbuilder.AppendLine("       " + t.Name + " item = x as " + t.Name + ";");
                srcbuilder.AppendLine("       return " + filter + ";");
                srcbuilder.AppendLine("   }");
                srcbuilder.AppendLine("}");
                srcbuilder.AppendLine("}");

                CSharpCodeProvider csharpProvider = new CSharpCodeProvider();
                CompilerParameters cParams = new CompilerParameters();
                // The generated class derives from DataFilterBase, so this assembly must be found
                // by its file name.
                cParams.ReferencedAssemblies.Add("CustomDataSource.dll"); ///< Must
                cParams.GenerateInMemory = true;
                // Changes the process-wide current directory to the application base directory
                // before compiling, because the references here are bare file names. The change
                // persists after the call returns.
                Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
                cParams.CompilerOptions = "/o"; //optimize code
                // Each assembly referenced by the item type's assembly is added by name plus
                // ".dll", and the item type's own assembly is added by full path. This lets the
                // expression use the property types those assemblies define.
                AssemblyName[] arrANames = t.Assembly.GetReferencedAssemblies();
                for (int itr = 0; itr < arrANames.Length; ++itr)
                {
                    cParams.ReferencedAssemblies.Add(arrANames[itr].Name + ".dll");
                }
                cParams.ReferencedAssemblies.Add(t.Assembly.Location);
                CompilerResults cResults = csharpProvider.CompileAssemblyFromSource(cParams, srcbuilder.ToString());

                // All compiler errors are joined with newlines. Nothing is cached on failure, so
                // the next call with the same key compiles again.
                if (cResults.Errors.HasErrors)
                {
                    string error = "";
                    for (int itr = 0; itr < cResults.Errors.Count; ++itr)
                    {
                        error += cResults.Errors[itr] + "\n";
                    }
                    throw new CustomFilterException(error, srcbuilder.ToString());
                }
                // Every compile produces its own in-memory assembly, so the fixed class name never
                // clashes. GetType throws if the type is missing.
                Type returnedtype = cResults.CompiledAssembly.GetType(cfNamespace + "." + cfName, true, true);
                idf = (IDataFilter)(Activator.CreateInstance(returnedtype));
                // Stored only after successful compilation and instantiation.
                FilterCache[fkey] = idf;
            }
            return idf;
        }
    }
}
