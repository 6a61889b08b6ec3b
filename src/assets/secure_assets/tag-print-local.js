// Placeholder for the tag printing script that the server's UI package brings.
