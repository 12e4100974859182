/*
 * Owns a Ninject kernel built from a module and lets callers rebuild it, either from the module
 * given at construction or from another one. Each rebuild disposes the previous kernel first.
 */
using System;

using Ninject;
using Ninject.Modules;

namespace Plugin.Ixtano.App.DependencyInjection.Modules
{
    public class NinjectController : IDisposable
    {
        private readonly NinjectModule Module;

        public IKernel Kernel { get; private set; }

        public NinjectController(NinjectModule module)
        {
            Module = module;
            ResetModule();
        }

        public void ResetModule()
        {
            Kernel?.Dispose();
            Kernel = new StandardKernel(Module);
        }

        /// <summary>
        /// ResetModule afterwards goes back to the constructor's module, because Module is not
        /// replaced here.
        /// </summary>
        public void SetModule(NinjectModule ninjectModule)
        {
            Kernel?.Dispose();
            Kernel = new StandardKernel(ninjectModule);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.Kernel?.Dispose();
                // The module passed to the constructor is owned and disposed here as well.
                this.Module?.Dispose();
            }
        }

        ~NinjectController()
        {
            this.Dispose(false);
        }
    }
}
