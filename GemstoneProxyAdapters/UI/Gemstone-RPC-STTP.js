// Placeholder: the user-interface script of the Gemstone-RPC-STTP control channel.
