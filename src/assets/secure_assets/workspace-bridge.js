// Placeholder for the workspace bridge script of the signed-in pages that the server's UI package brings.
