/*
 * Defines ShutdownDrainStage, two stages of draining at shutdown: run and queue.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Velopack;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Hosting;

public enum ShutdownDrainStage
{
    Run,
    Queue
}
