#!/usr/bin/env bash
# agent-runtime kitinin giris betiginin (imajda /agent-runtime/consumer/run-job.sh) yerine gecer (stand-in).
# Conductor kiti imajdan cikarir ve `<Sandbox:Bash> run-job.sh IS-KLASORU` ile cagirir; ortamda AGENT_RUNTIME_IMAGE
# (sabitlenmis imaj), AGENT_RUNTIME_CONFIG (kimlik dosyasi: servers.<ad>.url/token) ve AGENT_RUNTIME_JOB_ID vardir.
# Is, imajin kosucusuyla (/agent-runtime/runner.mjs) bir kapta kosar; kosucu result.json'u is klasorune yazar.
# Kap adi agent-runtime-job-<is-klasoru-adi>-<kosu>; Conductor artik kaplari bu ad ve baglamalarla bulup siler.
set -euo pipefail
job=${1:?kullanim: run-job.sh IS-KLASORU}
: "${AGENT_RUNTIME_IMAGE:?}" "${AGENT_RUNTIME_CONFIG:?}" "${AGENT_RUNTIME_JOB_ID:?}"
exec docker run --rm --name "agent-runtime-job-$(basename "$job")-${AGENT_RUNTIME_JOB_ID:0:12}" \
  -v "$job:/job" -v "$AGENT_RUNTIME_CONFIG:/run/agent-runtime/identity.json:ro" \
  -e AGENT_RUNTIME_JOB_ID -e AGENT_RUNTIME_CONFIG=/run/agent-runtime/identity.json \
  "$AGENT_RUNTIME_IMAGE" node /agent-runtime/runner.mjs /job
