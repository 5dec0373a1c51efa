// Stand-in for ReactiveUI.Fody (not served by the package registry here).
// Turns [Reactive] auto-properties on ReactiveUI objects into notifying ones by
// rewriting each setter to call IReactiveObjectExtensions.RaiseAndSetIfChanged,
// so INotifyPropertyChanged (Avalonia bindings) and WhenAnyValue both see changes.
using System.Collections.Generic;
using System.Linq;
using Fody;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace ReactiveUI.Fody
{
    public sealed class ModuleWeaver : BaseModuleWeaver
    {
        const string ReactiveAttributeName = "ReactiveUI.Fody.Helpers.ReactiveAttribute";
        const string CompilerGeneratedName = "System.Runtime.CompilerServices.CompilerGeneratedAttribute";

        MethodReference raiseAndSetIfChanged;

        public override IEnumerable<string> GetAssembliesForScanning()
        {
            yield return "ReactiveUI";
        }

        /// <summary>
        /// Only [Reactive] is woven here. The public ReactiveUI.Fody package also weaves
        /// [ObservableAsProperty] properties, and this stub has no such pass.
        /// </summary>
        public override void Execute()
        {
            foreach (var type in ModuleDefinition.GetTypes())
            {
                var marked = type.Properties.Where(p => p.CustomAttributes.Any(a => a.AttributeType.FullName == ReactiveAttributeName)).ToList();
                if (marked.Count == 0)
                    continue;

                // Without IReactiveObject there is nothing to raise through; a warning
                // beats a silent property that never notifies.
                if (!IsReactiveObject(type))
                {
                    foreach (var p in marked.Where(IsAutoProperty))
                        WriteWarning($"[Reactive] on {type.FullName}.{p.Name} ignored: the type does not implement ReactiveUI.IReactiveObject.");
                    continue;
                }

                foreach (var property in marked)
                {
                    // Hand-written bodies already decide how to notify; a getter-only
                    // property has no setter to weave.
                    if (!IsAutoProperty(property))
                    {
                        WriteDebug($"[Reactive] {type.FullName}.{property.Name} is not a settable auto-property; left as is.");
                        continue;
                    }
                    WeaveSetter(type, property);
                }
            }
        }

        static bool IsAutoProperty(PropertyDefinition property)
        {
            var getter = property.GetMethod;
            var setter = property.SetMethod;
            if (getter == null || setter == null || setter.IsStatic || !setter.HasBody)
                return false;
            if (!IsCompilerGenerated(getter) || !IsCompilerGenerated(setter))
                return false;
            return FindBackingField(property) != null;
        }

        static bool IsCompilerGenerated(ICustomAttributeProvider member) =>
            member.CustomAttributes.Any(a => a.AttributeType.FullName == CompilerGeneratedName);

        static FieldDefinition FindBackingField(PropertyDefinition property)
        {
            var name = "<" + property.Name + ">k__BackingField";
            return property.DeclaringType.Fields.FirstOrDefault(f => f.Name == name && !f.IsStatic);
        }

        static bool IsReactiveObject(TypeDefinition type)
        {
            TypeReference current = type;
            while (current != null)
            {
                TypeDefinition definition;
                try
                {
                    definition = current.Resolve();
                }
                catch (AssemblyResolutionException)
                {
                    return false;
                }
                if (definition == null)
                    return false;
                if (definition.FullName == "ReactiveUI.IReactiveObject"
                    || definition.Interfaces.Any(i => i.InterfaceType.FullName == "ReactiveUI.IReactiveObject"))
                    return true;
                current = definition.BaseType;
            }
            return false;
        }

        MethodReference RaiseAndSetIfChanged()
        {
            if (raiseAndSetIfChanged != null)
                return raiseAndSetIfChanged;

            var extensions = FindTypeDefinition("ReactiveUI.IReactiveObjectExtensions");
            var method = extensions.Methods.Single(m =>
                m.Name == "RaiseAndSetIfChanged"
                && m.GenericParameters.Count == 2
                && m.Parameters.Count == 4
                && m.Parameters[1].ParameterType.IsByReference
                && m.Parameters[3].ParameterType.FullName == "System.String");
            raiseAndSetIfChanged = ModuleDefinition.ImportReference(method);
            return raiseAndSetIfChanged;
        }

        void WeaveSetter(TypeDefinition type, PropertyDefinition property)
        {
            var setter = property.SetMethod;
            var field = FindBackingField(property);

            // Generic view models need the field and TObj closed over their own
            // generic parameters, otherwise the IL refers to an open type.
            TypeReference self = type;
            FieldReference fieldRef = field;
            if (type.HasGenericParameters)
            {
                var instance = new GenericInstanceType(type);
                foreach (var gp in type.GenericParameters)
                    instance.GenericArguments.Add(gp);
                self = instance;
                fieldRef = new FieldReference(field.Name, field.FieldType, instance);
            }

            var call = new GenericInstanceMethod(RaiseAndSetIfChanged());
            call.GenericArguments.Add(self);
            call.GenericArguments.Add(field.FieldType);

            var body = setter.Body;
            body.Instructions.Clear();
            body.Variables.Clear();
            body.ExceptionHandlers.Clear();
            // Old sequence points and scopes point at removed instructions and would
            // break the pdb writer.
            setter.DebugInformation.SequencePoints.Clear();
            setter.DebugInformation.Scope = null;

            var il = body.GetILProcessor();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldflda, fieldRef);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldstr, property.Name);
            il.Emit(OpCodes.Call, call);
            il.Emit(OpCodes.Pop);
            il.Emit(OpCodes.Ret);

            WriteDebug($"[Reactive] wove {type.FullName}.{property.Name}");
        }
    }
}
