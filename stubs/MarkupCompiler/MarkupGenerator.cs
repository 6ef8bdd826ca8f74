// Stand-in for the phone SDK's markup compile: for each .xaml with x:Class it emits the partial class
// with a field per x:Name, typed from its element, and InitializeComponent(), which loads the markup
// through Application.LoadComponent and then fills each field with FindName.
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;

namespace MarkupCompiler
{
    [Generator]
    public class MarkupGenerator : IIncrementalGenerator
    {
        const string Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";
        const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        /// <summary>
        /// Only these four namespaces are searched for elements in the default presentation
        /// namespace. The phone SDK maps that namespace to more, such as System.Windows.Media and
        /// System.Windows.Controls.Primitives, so elements from those report XAML001 here.
        /// </summary>
        static readonly string[] PresentationNamespaces = { "System.Windows", "System.Windows.Controls", "System.Windows.Shapes", "System.Windows.Media.Animation" };

        static readonly DiagnosticDescriptor UnknownElement = new DiagnosticDescriptor(
            "XAML001", "Unknown XAML element", "{0}: no type for element {1}", "Markup", DiagnosticSeverity.Error, true);

        public void Initialize(IncrementalGeneratorInitializationContext context)
        {
            var files = context.AdditionalTextsProvider.Where(f => f.Path.EndsWith(".xaml"));
            var input = files.Combine(context.AnalyzerConfigOptionsProvider.Combine(context.CompilationProvider));
            context.RegisterSourceOutput(input, (spc, pair) =>
            {
                var file = pair.Left;
                var root = XElement.Parse(file.GetText(spc.CancellationToken).ToString());
                var cls = (string)root.Attribute(XName.Get("Class", Xaml));
                if (cls == null)
                {
                    return;
                }
                pair.Right.Left.GlobalOptions.TryGetValue("build_property.MSBuildProjectDirectory", out var projectDir);
                var path = Path.GetFullPath(file.Path).Substring(Path.GetFullPath(projectDir).Length).Replace('\\', '/').TrimStart('/');
                var compilation = pair.Right.Right;

                int dot = cls.LastIndexOf('.');
                var fields = new StringBuilder();
                var finds = new StringBuilder();
                foreach (var e in Named(root))
                {
                    var name = (string)e.Attribute(XName.Get("Name", Xaml));
                    var type = Resolve(compilation, e.Name);
                    if (type == null)
                    {
                        spc.ReportDiagnostic(Diagnostic.Create(UnknownElement, Location.None, path, e.Name));
                        continue;
                    }
                    var typeName = type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
                    fields.AppendLine($"        internal {typeName} {name};");
                    finds.AppendLine($"            this.{name} = ({typeName})this.FindName(\"{name}\");");
                }

                spc.AddSource(path.Replace('/', '_') + ".g.cs", $@"// Generated from {path} by stubs/MarkupCompiler.
namespace {cls.Substring(0, dot)}
{{
    public partial class {cls.Substring(dot + 1)}
    {{
{fields}
        private bool _contentLoaded;

        public void InitializeComponent()
        {{
            if (_contentLoaded)
            {{
                return;
            }}
            _contentLoaded = true;
            global::System.Windows.Application.LoadComponent(this, new global::System.Uri(""/{compilation.AssemblyName};component/{path}"", global::System.UriKind.Relative));
{finds}        }}
    }}
}}
");
            });
        }

        // Elements with x:Name, outside data templates (whose names live in each generated item).
        static System.Collections.Generic.IEnumerable<XElement> Named(XElement e)
        {
            foreach (var c in e.Elements().Where(c => c.Name.LocalName != "DataTemplate"))
            {
                if (c.Attribute(XName.Get("Name", Xaml)) != null)
                {
                    yield return c;
                }
                foreach (var d in Named(c))
                {
                    yield return d;
                }
            }
        }

        static INamedTypeSymbol Resolve(Compilation compilation, XName name)
        {
            var ns = name.NamespaceName;
            var namespaces = ns == Presentation ? PresentationNamespaces
                : ns.StartsWith("clr-namespace:") ? new[] { ns.Substring(14).Split(';')[0] } : new string[0];
            return namespaces.Select(n => compilation.GetTypeByMetadataName(n + "." + name.LocalName)).FirstOrDefault(t => t != null);
        }
    }
}
