using System.Security.Cryptography;
using Dapper;
using PriroTec.Conductor.Dispatch.Profiles;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Dispatch.Pat;
