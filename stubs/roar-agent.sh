#!/bin/sh
# Stand-in for the agent program that EXEPATH names: prints the settings the service hands it
# (all but the secret key) and one line to stderr, then a line now and then until it is killed.
echo "agent $AGENT_NAME ($AGENT_ID, $AGENT_UID) for $URL"
echo "queues $JOB_QUEUE and $RESPONSE_QUEUE in $AWS_REGION, key id $AWS_ACCESS_KEY_ID, work dir $WORK_DIR"
echo "agent started" >&2
# sleep gets no stdout or stderr, so none left behind by a killed agent holds the service's pipes open.
while true; do sleep 10 >/dev/null 2>&1; echo "agent running"; done
