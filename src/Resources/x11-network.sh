# X11 network repair, pushed by X11NetworkRepair and run as `sh <file> apply`: points Android's
# connectivity check at the standard addresses (the old values are backed up once) and says
# whether Android has validated the network yet.
backup=/data/local/tmp/tzh-x11-network.bak
[ "$1" = apply ] || { echo "ERROR=unsupported action $1"; exit 1; }
if [ ! -e $backup ]; then
  : > $backup.new || { echo ERROR=backup; exit 1; }
  for key in captive_portal_http_url captive_portal_https_url captive_portal_fallback_url captive_portal_other_fallback_urls; do
    value=$(settings get global $key) || { echo ERROR=backup; exit 1; }
    echo "$key=$value" >> $backup.new
  done
  mv $backup.new $backup || { echo ERROR=backup; exit 1; }
fi
settings put global captive_portal_http_url http://connectivitycheck.gstatic.com/generate_204 &&
settings put global captive_portal_https_url https://www.google.com/generate_204 &&
settings put global captive_portal_fallback_url http://www.google.com/gen_204 &&
settings put global captive_portal_other_fallback_urls http://play.googleapis.com/generate_204 || { echo ERROR=settings; exit 1; }
echo DONE=1
if dumpsys connectivity | grep -q '&VALIDATED'; then echo VALIDATION=OK; else echo VALIDATION=PENDING; fi
