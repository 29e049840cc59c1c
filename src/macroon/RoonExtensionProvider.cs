/*
 * Holds the current RoonExtension in a static property and replaces it on each ReCreate, raising
 * ExtensionCreated. Run awaits the current instance and raises ExtensionDestroyed only when that
 * run returns without throwing. Inst starts null, so ReCreate must come before Run.
 */
namespace macroon
{
    public class RoonExtensionProvider
    {
        private readonly ILoggerFactory loggerFactory;
        public static RoonExtension Inst { get; private set; }
        public event Action<RoonExtension> ExtensionCreated;
        public event Action<RoonExtension> ExtensionDestroyed;

        public RoonExtensionProvider(ILoggerFactory loggerFactory)
        {
            this.loggerFactory = loggerFactory;
        }

        public void ReCreate()
        {
            Inst = new RoonExtension(loggerFactory);
            ExtensionCreated?.Invoke(Inst);
        }

        public async Task Run(CancellationToken cancellationToken)
        {
            await Inst.Run(cancellationToken);
            ExtensionDestroyed?.Invoke(Inst);
        }
    }
}
