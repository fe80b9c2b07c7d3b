#!/bin/sh
# Stand-in for Ruby's rake, which the service runs as "rake db:migrate": it only notes its
# arguments and working folder in stubs.log there and succeeds.
echo "rake $* in $(pwd)" >> stubs.log
