/*
 * Builds one Autofac container from the executing assembly and resolves services from it, either
 * by type or by name. Register must run before either Get, because only Register sets the
 * container field.
 */
using CYSARIA.IA.TCG.Interfaces;
using CYSARIA.IA.TCG.ViewModel.ViewDlg;
using Autofac;
using System;
using System.Linq;
using System.Reflection;

namespace CYSARIA.IA.TCG.LogicCore
{
    public class AutofacLocator : IAutoFacLocator
    {
        private IContainer container;

        public T Get<T>()
        {
            return container.Resolve<T>();
        }

        public T Get<T>(string typeName)
        {
            return container.ResolveNamed<T>(typeName);
        }

        public void Register()
        {
            ContainerBuilder builder = new ContainerBuilder();

            Assembly asm = Assembly.GetExecutingAssembly();

            RegisterByAssembly(asm, ref builder);

            //讓此方法提供使用
            builder.RegisterType<MsgDlg>().As<IShowContent>();
            // After this build the registrations are fixed; MsgDlg uses Autofac's default
            // instance-per-dependency, so every Get<IShowContent>() returns a fresh dialog.
            container = builder.Build();
        }

        public void RegisterByAssembly(Assembly asm, ref ContainerBuilder builder)
        {
            foreach (var type in asm.GetTypes())
            {
                // Passing false ignores inherited attributes, so only directly marked classes
                // count.
                AutofacAttribute att = (AutofacAttribute)type.GetCustomAttribute(typeof(AutofacAttribute), false);
                if (att != null && att.Allow)
                {
                    // Only the first reported interface is used and types without one are skipped;
                    // the registration name is the class name, for example MainViewDlg.
                    Type interfaceType = type.GetInterfaces().FirstOrDefault();
                    if (interfaceType != null)
                        builder.RegisterType(type).Named(type.Name, interfaceType);
                }
            }
        }
    }
}
