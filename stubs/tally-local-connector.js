// Stand-in for the connector's tally-local-connector.js: the setup only copies this file.
