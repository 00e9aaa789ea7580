namespace PriroTec.Conductor.Work;

// DAG oturumunun turu: plan, review, tweak, resolve.
public enum WorkActivityKind { Plan, Review, Tweak, Resolve }
