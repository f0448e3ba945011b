// Placeholder: the engine's capture tool (reading a model from a web viewer) is not part of this
// repository. WorkerClient only checks that this file exists; the engine stand-in in
// ../riper_lab/service.py does not use it.
